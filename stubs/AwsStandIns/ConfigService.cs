// Stand-in for AWSSDK.ConfigService, which no registry here serves. The client does the AWS Config
// service's part of PutEvaluations on what it is sent: it refuses more than 100 evaluations, fails
// each one whose annotation is over 256 characters, and records every other one as a line on
// standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.ConfigService.Model;
using Amazon.Runtime;

namespace Amazon.ConfigService
{
    public class ComplianceType : ConstantClass
    {
        public static readonly ComplianceType COMPLIANT = new ComplianceType("COMPLIANT");
        public static readonly ComplianceType NON_COMPLIANT = new ComplianceType("NON_COMPLIANT");

        public ComplianceType(string value) : base(value)
        {
        }
    }

    public class AmazonConfigServiceClient : IDisposable
    {
        private const int MaxEvaluations = 100;
        private const int MaxAnnotationLength = 256;

        public AmazonConfigServiceClient(RegionEndpoint region)
        {
        }

        public Task<PutEvaluationsResponse> PutEvaluationsAsync(PutEvaluationsRequest request, CancellationToken cancellationToken)
        {
            if (request.Evaluations.Count > MaxEvaluations)
                throw new ArgumentException($"at most {MaxEvaluations} evaluations may be put in one call");

            var failed = request.Evaluations.Where(x => x.Annotation != null && x.Annotation.Length > MaxAnnotationLength).ToList();
            foreach (var evaluation in request.Evaluations.Except(failed))
            {
                Console.WriteLine($"{evaluation.ComplianceResourceId} {evaluation.ComplianceType} {evaluation.Annotation}");
            }

            return Task.FromResult(new PutEvaluationsResponse { FailedEvaluations = failed });
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.ConfigService.Model
{
    public class Evaluation
    {
        public string ComplianceResourceType { get; set; }
        public string ComplianceResourceId { get; set; }
        public ComplianceType ComplianceType { get; set; }
        public string Annotation { get; set; }
        public DateTime OrderingTimestamp { get; set; }
    }

    public class PutEvaluationsRequest
    {
        public List<Evaluation> Evaluations { get; set; }
        public string ResultToken { get; set; }
    }

    public class PutEvaluationsResponse
    {
        public List<Evaluation> FailedEvaluations { get; set; }
    }
}
