/*
 * Tests GetOpenSecurityGroups directly on in-memory SecurityGroup objects. A fixed watched-port
 * set is injected through the Function constructor, so neither EC2 nor rule parameters are
 * involved. Results are keyed by group id.
 */
using System.Collections.Generic;
using System.Linq;
using Amazon.ConfigService;
using Amazon.EC2.Model;
using Xunit;

namespace SecurityGroupsOpenPorts.Tests
{
    public class GetOpenSecurityGroupsTests
    {
        private class FixedPorts : IPortInitInterface
        {
            public HashSet<int> GetWhiteListPorts(ConfigRuleInput input)
            {
                // The ports 3389, 5500 and 8080 sit above a 20–3000 range but below 6000, apart
                // from 8080, which lets the range tests tell covered ports from uncovered ones.
                return new HashSet<int> { 22, 3389, 5500, 8080 };
            }
        }

        private static SecurityGroup Group(string groupId, string protocol, int fromPort, int toPort, params string[] cidrs)
        {
            var permission = new IpPermission
            {
                IpProtocol = protocol, FromPort = fromPort, ToPort = toPort,
                Ipv4Ranges = cidrs.Select(x => new IpRange { CidrIp = x }).ToList()
            };
            return new SecurityGroup { GroupId = groupId, IpPermissions = new List<IpPermission> { permission } };
        }

        private static Dictionary<string, Function.SecurityGroupPortCompliance> Evaluate(params SecurityGroup[] groups)
        {
            // ToDictionary throws on a repeated id, so each test gives its groups distinct ids.
            return new Function(new FixedPorts()).GetOpenSecurityGroups(new ConfigRuleInput(), groups).ToDictionary(x => x.SecurityGroupId);
        }

        [Fact]
        public void AWatchedPortInATcpRangeOpenToTheWorldMakesTheGroupNonCompliant()
        {
            // The range 20–3000 covers only 22 of the watched ports. A single public CIDR among
            // private ones is enough to make the group non-compliant.
            var result = Evaluate(Group("sg-open", "tcp", 20, 3000, "10.0.0.0/8", "0.0.0.0/0"))["sg-open"];

            Assert.Equal(ComplianceType.NON_COMPLIANT, result.ComplianceType);
            Assert.Equal(new[] { 22 }, result.OpenPorts);
        }

        [Fact]
        public void OtherRangesOtherProtocolsAndNoRulesLeaveTheGroupCompliant()
        {
            // A private CIDR, the udp protocol, a rule with no ranges and a group with no rules
            // each stay compliant. Every group still gets its own result, which is why there are
            // 4.
            var results = Evaluate(
                Group("sg-private", "tcp", 22, 22, "10.0.0.0/8"),
                Group("sg-udp", "udp", 22, 22, "0.0.0.0/0"),
                new SecurityGroup { GroupId = "sg-no-ranges", IpPermissions = new List<IpPermission> { new IpPermission { IpProtocol = "tcp", FromPort = 22, ToPort = 22 } } },
                new SecurityGroup { GroupId = "sg-no-rules" });

            Assert.Equal(4, results.Count);
            Assert.All(results.Values, x => Assert.Equal(ComplianceType.COMPLIANT, x.ComplianceType));
        }

        [Fact]
        public void AToPortOfZeroIsReadAs6000()
        {
            // Read as the range 0–6000, it covers 22, 3389 and 5500 but not 8080.
            var result = Evaluate(Group("sg-zero", "tcp", 0, 0, "0.0.0.0/0"))["sg-zero"];

            Assert.Equal(new[] { 22, 3389, 5500 }, result.OpenPorts.OrderBy(x => x));
        }
    }
}
