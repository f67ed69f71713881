/*
 * A named workflow variable scope linked to parent and child contexts, with a return value and a
 * call stack.
 */
namespace Swaf.Workflow
{
	public interface IContext
	{
		string Name{get;}
		object getValue(string varName);
		object getValue(string contextName, string varName);
		void setValue(string varName, object val);
		object ReturnValue{set; get;}
		string[] CurrentWorkflowCallStack{get;}
		IContext Parent{get;}
		IContext Child{get;}
	}
}
