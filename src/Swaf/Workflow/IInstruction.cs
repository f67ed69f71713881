/*
 * A named workflow step run against the current execution context.
 */
namespace Swaf.Workflow
{
	public interface IInstruction 
	{
		string getName();
		void execute(IWorkflowExecutionContext currentExecuteEnviro);
	}
}
