/*
 * Holds one parameterless initialize method, apart from IBusinessProcess.
 */
namespace Swaf.Gui
{
    public interface IBusinessProcessInternal
    {
        void initialize();
    }
}
