/*
 * Defines how the set of watched ports is derived from a rule invocation's input.
 */
using System.Collections.Generic;

namespace SecurityGroupsOpenPorts
{
    public interface IPortInitInterface
    {
        HashSet<int> GetWhiteListPorts(ConfigRuleInput input);
    }
}
