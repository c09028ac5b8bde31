/*
 * Carries the fields of an AWS Config rule invocation event; each property keeps the event's
 * lower-camel JSON key spelling.
 */
namespace SecurityGroupsOpenPorts
{
    public class ConfigRuleInput
    {
        public ConfigRuleInput(){}

        public string version { get; set; }
        public string invokingEvent { get; set; }
        /// <summary>
        /// Read by the port code as a JSON object of string values.
        /// </summary>
        public string ruleParameters { get; set; }
        public string resultToken { get; set; }
        public bool eventLeftScope { get; set; }
        public string executionRoleArn { get; set; }
        public string configRuleArn { get; set; }
        public string configRuleName { get; set; }
        public string configRuleId { get; set; }
        public string accountId { get; set; }
    }
}
