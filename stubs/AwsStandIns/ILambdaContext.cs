// Stand-in for Amazon.Lambda.Core, which no registry here serves: the handler reads none of the
// context's members, so the interface is empty.
namespace Amazon.Lambda.Core
{
    public interface ILambdaContext
    {
    }
}
