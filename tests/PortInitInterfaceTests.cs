/*
 * Checks how rule parameters become watched ports. Only keys containing "Port" with that case
 * count, and only if their values are integers; otherwise the default set is returned.
 */
using System.Collections.Generic;
using Xunit;

namespace SecurityGroupsOpenPorts.Tests
{
    public class PortInitInterfaceTests
    {
        private static HashSet<int> Ports(string ruleParameters)
        {
            return new PortInitInterface().GetWhiteListPorts(new ConfigRuleInput { ruleParameters = ruleParameters });
        }

        [Fact]
        public void TakesTheIntegerValuesOfKeysThatContainPort()
        {
            // "port3" fails on case, "Other" has no Port in its key, and "http" is not an integer,
            // leaving 22 and 8080.
            var ports = Ports("{\"SshPort\":\"22\",\"Port2\":\"8080\",\"port3\":\"25\",\"Other\":\"80\",\"WebPort\":\"http\"}");

            Assert.Equal(new HashSet<int> { 22, 8080 }, ports);
        }

        [Fact]
        public void GivesTheDefaultSetWhenNoPortIsValid()
        {
            var defaults = new HashSet<int> { 20, 21, 1433, 1434, 3306, 3389, 4333, 5432, 5500 };

            // Both parameters with no usable port and null parameters fall back to the defaults.
            Assert.Equal(defaults, Ports("{\"SshPort\":\"ssh\",\"Other\":\"80\"}"));
            Assert.Equal(defaults, Ports(null));
        }
    }
}
