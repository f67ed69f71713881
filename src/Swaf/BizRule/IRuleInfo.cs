/*
 * Read-only description of a rule: its name, decorators, call distance and a standin-decorator
 * flag.
 */
using System.Collections.Generic;
using Swaf.Call;

namespace Swaf.BizRule
{
    public interface IRuleInfo
    {
        string Name { get; }

        System.Collections.IDictionary Decorators { get; }

        CallDistanceType CallDistance { get; }

        bool hasStandinDecorators { get; }
    }
}
