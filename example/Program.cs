// Does the Lambda host's part: binds the Config event in the file named by the argument and calls
// the handler with it.
using System.IO;
using Newtonsoft.Json;
using SecurityGroupsOpenPorts;

var input = JsonConvert.DeserializeObject<ConfigRuleInput>(File.ReadAllText(args[0]));
new Function().FunctionHandler(input, null);
