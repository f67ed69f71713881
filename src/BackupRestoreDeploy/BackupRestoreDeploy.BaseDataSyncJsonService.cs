/*
 * Empty JSON service base shared by the data-sync handlers.
 */
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BizObj;
using Alronia;

namespace BackupRestoreDeploy
{
    public abstract class BaseDataSyncJsonService : BaseJsonWebServiceHandler
    {
    }
}
