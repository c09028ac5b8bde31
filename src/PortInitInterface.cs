using System.Collections.Generic;
using Newtonsoft.Json;

namespace SecurityGroupsOpenPorts
{
    public class PortInitInterface: IPortInitInterface
    {
        /// <summary>
        /// Extracts whitelist ports from ruleParameters and puts them in a set.
        /// Default is 20,21,1433,1434,3306,3389,4333,5432,5500
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public HashSet<int> GetWhiteListPorts(ConfigRuleInput input)
        {
            // Expected to be a JSON object whose values are all strings; a rule without parameters
            // has none, and gets the default set.
            var ruleParameters = input.ruleParameters ?? "{}";

            var jsonParams = JsonConvert.DeserializeObject<Dictionary<string, string>>(ruleParameters);

            var portSet = new HashSet<int>();
            
            foreach (var param in jsonParams)
            {
                // Any key containing "Port" (case-sensitive) is read as a port; values that do not
                // parse as integers are ignored.
                if (!param.Key.Contains("Port"))
                    continue;
                
                if (int.TryParse(param.Value, out var port))
                {
                    portSet.Add(port);
                }
            }

            // The default set is used when no valid port was supplied; it replaces the supplied
            // ports instead of adding to them.
            if (portSet.Count == 0)
            {
                portSet = new HashSet<int>() {20, 21, 1433, 1434, 3306, 3389, 4333, 5432, 5500};
            }
            
            return portSet;
        }
    }
}
