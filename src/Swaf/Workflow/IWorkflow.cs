/*
 * Runs a workflow script for an application and rule context, with one extra parameter.
 */
using System;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Workflow
{
	public interface IWorkflow 
	{	
		Object runWorkflow(IApplication app, IRuleContext context, Object workflowScript, Object p1);
	}
}
