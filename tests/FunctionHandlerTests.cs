using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using StandIns;
using Xunit;

namespace SecurityGroupsOpenPorts.Tests
{
    /// <summary>
    /// Runs the handler as the Lambda host would, against the EC2 stand-in; the Config stand-in's
    /// lines on standard output are the evaluations it recorded.
    /// </summary>
    public class FunctionHandlerTests : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can send later output back to the real console instead of into this
        /// test's buffer.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Only Run sets this, so it stays null in StopsWhenTheRegionIsNotSet; that is why Dispose
        /// uses ?. on it.
        /// </summary>
        private HttpListener _ec2;

        public FunctionHandlerTests()
        {
            Environment.SetEnvironmentVariable("AWS_DEFAULT_REGION", "us-east-1");
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "dummy");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "dummy");
            Console.SetOut(_output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            _ec2?.Stop();
        }

        private static object OpenGroup(string groupId, int fromPort, int toPort, string cidr)
        {
            return new
            {
                GroupId = groupId,
                IpPermissions = new[] { new { IpProtocol = "tcp", FromPort = fromPort, ToPort = toPort, IpRanges = new[] { new { CidrIp = cidr } } } }
            };
        }

        private string[] Run(string ruleParameters, params object[] groups)
        {
            // Port 0 lets the OS choose a free port. The socket is stopped again so that
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
            free.Stop();
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_EC2", url);
            _ec2 = Ec2StandIn.Start(url, JsonConvert.SerializeObject(new { SecurityGroups = groups }));

            new Function().FunctionHandler(new ConfigRuleInput { ruleParameters = ruleParameters, resultToken = "token" }, null);
            // Splits on newlines only, so a compliant line keeps its trailing space after the
            // empty annotation.
            return _output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void PutsOneEvaluationPerGroup()
        {
            // Only port 22 is watched. The expected lines show that protocol -1 counts as open on
            // every port, an IPv6 ::/0 range counts as public, and a group without rules is
            // compliant. Results come out in group order.
            var lines = Run("{\"SshPort\":\"22\"}",
                OpenGroup("sg-open", 22, 22, "0.0.0.0/0"),
                OpenGroup("sg-private", 22, 22, "10.0.0.0/16"),
                new { GroupId = "sg-no-rules" },
                new { GroupId = "sg-all-traffic", IpPermissions = new[] { new { IpProtocol = "-1", IpRanges = new[] { new { CidrIp = "0.0.0.0/0" } } } } },
                new { GroupId = "sg-open-ipv6", IpPermissions = new[] { new { IpProtocol = "tcp", FromPort = 22, ToPort = 22, Ipv6Ranges = new[] { new { CidrIpv6 = "::/0" } } } } });

            Assert.Equal(new[]
            {
                "sg-open NON_COMPLIANT The following ports are open to the public: 22",
                "sg-private COMPLIANT ",
                "sg-no-rules COMPLIANT ",
                "sg-all-traffic NON_COMPLIANT The following ports are open to the public: 22",
                "sg-open-ipv6 NON_COMPLIANT The following ports are open to the public: 22"
            }, lines);
        }

        [Fact]
        public void StopsWhenTheRegionIsNotSet()
        {
            Environment.SetEnvironmentVariable("AWS_DEFAULT_REGION", null);

            var error = Assert.Throws<InvalidOperationException>(() => new Function().FunctionHandler(new ConfigRuleInput(), null));
            Assert.Equal("region not found", error.Message);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(250)]
        public void RecordsEveryGroupInBatchesOf100(int count)
        {
            var groups = Enumerable.Range(0, count).Select(x => OpenGroup($"sg-{x}", 22, 22, "0.0.0.0/0")).ToArray();

            // With no port keys the default set applies, which leaves out 22; only the group ids
            // are compared, so compliance does not matter here.
            var lines = Run("{}", groups);

            Assert.Equal(groups.Select((x, i) => $"sg-{i}"), lines.Select(x => x.Split(' ')[0]));
        }

        [Fact]
        public void ThrowsWhenConfigFailsAnEvaluation()
        {
            var manyPorts = JsonConvert.SerializeObject(Enumerable.Range(1000, 60).ToDictionary(x => $"Port{x}", x => x.ToString()));

            var error = Assert.Throws<AggregateException>(() => Run(manyPorts, OpenGroup("sg-wide", 1000, 1059, "0.0.0.0/0")));
            Assert.StartsWith("Unable to put new evaluation", error.InnerExceptions.Single().Message);
        }
    }
}
