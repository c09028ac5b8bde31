/*
 * Evaluates EC2 security groups for an AWS Config rule. The handler reads the region from the
 * environment, lists security groups, and checks each group's inbound rules against a set of
 * watched ports. It then sends one compliance evaluation per group back to Config. InitRegion must
 * run first, because both AWS clients are built from the region endpoint it stores. The watched
 * ports come from an IPortInitInterface, which the second constructor lets a caller supply.
 * Evaluations go out in chunks, and any evaluation Config rejects ends the run with an
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Amazon.ConfigService;
using Amazon.ConfigService.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Lambda.Core;
using Newtonsoft.Json;

namespace SecurityGroupsOpenPorts
{
    public class Function
    {
        private readonly IPortInitInterface _portInitInterface;

        private const string AwsDefaultRegion = "AWS_DEFAULT_REGION";
        private const string SecurityGroupResourceValue = "AWS::EC2::SecurityGroup";

        /// <summary>
        /// Set anew on every invocation by InitRegion and used by both the EC2 and Config clients.
        /// </summary>
        private Amazon.RegionEndpoint _regionEndpoint;

        public Function()
        {
            _portInitInterface = new PortInitInterface();
        }
        public Function(IPortInitInterface portInitInterface)
        {
            _portInitInterface = portInitInterface;
        }

        public void FunctionHandler(ConfigRuleInput input, ILambdaContext context)
        {
            InitRegion();
            var securityGroups = GetSecurityGroups();
            var openSecurityGroup = GetOpenSecurityGroups(input, securityGroups);
            WriteComplianceResult(openSecurityGroup, input);
        }

        private void InitRegion()
        {
            var regionName = Environment.GetEnvironmentVariable(Function.AwsDefaultRegion);

            // An unset or empty variable stops the invocation before any AWS call is made.
            if(String.IsNullOrEmpty(regionName))
                throw new InvalidOperationException("region not found");
            
            _regionEndpoint = Amazon.RegionEndpoint.GetBySystemName(regionName);
            
            if(_regionEndpoint == null)
                throw new ArgumentNullException($"not RegionEndpoint for {regionName}");
        }

        private IEnumerable<SecurityGroup> GetSecurityGroups()
        {
            using (var client = new AmazonEC2Client(_regionEndpoint))
            {
                // Blocks on the asynchronous call with .Result; the empty request carries no
                // filters or group IDs.
                var response = client.DescribeSecurityGroupsAsync(new DescribeSecurityGroupsRequest()).Result;
                // A region with no groups answers with no list at all.
                return response.SecurityGroups ?? new List<SecurityGroup>();
            }
        }

        public IEnumerable<SecurityGroupPortCompliance> GetOpenSecurityGroups(ConfigRuleInput input, IEnumerable<SecurityGroup> securityGroups)
        {
            var whitelistedPorts = _portInitInterface.GetWhiteListPorts(input);

            List<SecurityGroupPortCompliance> securityGroupPortsList = new List<SecurityGroupPortCompliance>();
            foreach (var securityGroup in securityGroups)
            {
                // A set, so a port matched by several rules is reported once.
                var openPorts = new HashSet<int>();

                // A group with no inbound rules has no list at all.
                foreach (var ipPermission in securityGroup.IpPermissions ?? new List<IpPermission>())
                {
                    // Only rules whose protocol string is exactly "tcp", or "-1" (all protocols and
                    // ports), are checked; any other protocol value is skipped.
                    if (ipPermission.IpProtocol != "tcp" && ipPermission.IpProtocol != "-1")
                        continue;

                    // Rules with no IPv4 or IPv6 CIDR ranges, such as those granting access only
                    // to other groups, cannot be open to any address and are skipped.
                    if ((ipPermission.Ipv4Ranges == null || ipPermission.Ipv4Ranges.Count == 0) &&
                        (ipPermission.Ipv6Ranges == null || ipPermission.Ipv6Ranges.Count == 0))
                        continue;

                    foreach (var port in whitelistedPorts)
                    {
                        // Because && binds tighter than ||, an all-protocol rule matches every
                        // watched port. Otherwise the port must lie between FromPort and ToPort,
                        // with a ToPort of 0 read as 6000. For example, a rule from 20 with ToPort
                        // 0 covers 20 through 6000, so 3389 matches. A rule from 80 to 443 matches
                        // none of the default ports.
                        if (ipPermission.IpProtocol == "-1" || ipPermission.FromPort <= port && ((ipPermission.ToPort == 0 ? 6000 : ipPermission.ToPort) >= port))
                        {
                            // A covered port counts only if the rule admits every IPv4 address or
                            // every IPv6 address; narrower CIDR ranges leave the port unreported.
                            if (!(ipPermission.Ipv4Ranges ?? new List<IpRange>()).Any(x => x.CidrIp == "0.0.0.0/0") &&
                                !(ipPermission.Ipv6Ranges ?? new List<Ipv6Range>()).Any(x => x.CidrIpv6 == "::/0"))
                                continue;
                            if (openPorts.Contains(port))
                                continue;
                            
                            openPorts.Add(port);
                        }
                    }
                }
                // Every group gets an entry, and an empty openPorts set makes it COMPLIANT.
                securityGroupPortsList.Add(new SecurityGroupPortCompliance(securityGroup.GroupId, openPorts.Any(), openPorts));
            }
            
            return securityGroupPortsList;
        }

        /// <summary>
        /// Define the Evaluation response
        /// </summary>
        private void WriteComplianceResult(IEnumerable<SecurityGroupPortCompliance> securityGroupPorts, ConfigRuleInput configRuleInput)
        {

            var evaluations = new List<Evaluation>();

            foreach (var securityGroupPort in securityGroupPorts)
            {
                var evaluationObject = new Evaluation();
                evaluationObject.ComplianceResourceType = Function.SecurityGroupResourceValue;
                    
                // Stamped with the time of this evaluation run.
                evaluationObject.OrderingTimestamp = DateTime.UtcNow;
                evaluationObject.ComplianceResourceId = securityGroupPort.SecurityGroupId;
                evaluationObject.ComplianceType = securityGroupPort.ComplianceType;
                // Only groups with open watched ports get an annotation.
                evaluationObject.Annotation = securityGroupPort.OpenPorts.Any() ? $"The following ports are open to the public: {String.Join(", ", securityGroupPort.OpenPorts)}" : null;
                
                evaluations.Add(evaluationObject);
            }

            // The event's result token ties these evaluations to the invocation that requested
            // them.
            var putEvaluationsRequest = new PutEvaluationsRequest()
            {
                Evaluations = evaluations,
                ResultToken = configRuleInput.resultToken
            };

            //execute
            using (var client = new AmazonConfigServiceClient(_regionEndpoint))
            {
                this.PutEvaluations(client, putEvaluationsRequest);
            }
        }

        /// <summary>
        /// Sends the Evaluation results to AWS Config in chunks and throws if any evaluation fails.
        /// </summary>
        /// <param name="configClient">AWSConfigClient that has been configured with the correct role and permissions</param>
        /// <param name="putEvaluationsRequest">Contains Evaluations and ResultToken from the input</param>
        private void PutEvaluations(AmazonConfigServiceClient configClient,
            PutEvaluationsRequest putEvaluationsRequest)
        {
            // Config's PutEvaluations accepts at most 100 evaluations per call. For example, 250
            // evaluations go out as calls of 100, 100 and 50, each with the same result token.
            foreach (
                var evaluationsChunk in this.SegmentList(putEvaluationsRequest.Evaluations, 100))
            {
                var putEvaluationCall = new PutEvaluationsRequest()
                {
                    Evaluations = evaluationsChunk,
                    ResultToken = putEvaluationsRequest.ResultToken
                };

                var evaluationResponse = configClient.PutEvaluationsAsync(putEvaluationCall, default(CancellationToken)).Result;
                // Chunks sent before a failing one are neither resent nor undone. The exception
                // holds one inner exception per failed evaluation, each serialized to JSON.
                if (evaluationResponse.FailedEvaluations != null && evaluationResponse.FailedEvaluations.Count > 0)
                {
                    throw new AggregateException(evaluationResponse.FailedEvaluations.Select(x => new Exception($"Unable to put new evaluation: {JsonConvert.SerializeObject(x)}")));
                }
            }
        }

        /// <summary>
        /// Lazily yields consecutive lists of up to size items. Each step re-runs Skip from the
        /// start of source, so the source is enumerated again for every chunk. An empty source
        /// yields nothing.
        /// </summary>
        private IEnumerable<List<T>> SegmentList<T>(IEnumerable<T> source, int size)
        {
            for (int i = 0; source.Skip(i).Take(size).Any(); i += size)
            {
                yield return new List<T>(source.Skip(i).Take(size));
            }
        }

        /// <summary>
        /// Per-group result of the port check, turned into one Evaluation by WriteComplianceResult.
        /// </summary>
        public class SecurityGroupPortCompliance
        {
            public string SecurityGroupId { get; set; }

            public ComplianceType ComplianceType { get; set; }
            
            /// <summary>
            /// Null if the constructor gets no ports. GetOpenSecurityGroups always passes a set,
            /// and WriteComplianceResult calls Any() on it.
            /// </summary>
            public IEnumerable<int> OpenPorts { get; set; }

            public SecurityGroupPortCompliance(string securityGroupId, bool isOpen, IEnumerable<int> openPorts = null)
            {
                this.SecurityGroupId = securityGroupId;
                // Any open watched port makes the group NON_COMPLIANT.
                this.ComplianceType = isOpen ? ComplianceType.NON_COMPLIANT : ComplianceType.COMPLIANT;
                this.OpenPorts = openPorts;
            }
        }
    }
}
