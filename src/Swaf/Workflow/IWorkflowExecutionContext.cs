/*
 * Workflow execution state: set the next instruction by id, compute values from XML, run
 * instruction sets in an optional new context, and add or remove value handlers.
 */
using System;
using System.Xml;

namespace Swaf.Workflow
{
	public interface IWorkflowExecutionContext
	{
		void setNextInstruction(string instructionId);
		Object calcValue(XmlElement source);
		IContext getCurrentContext();
		Object callInstructionSet(XmlElement baseEl, bool newContext);
		void completeInstructionSet();
		IApplication getApp();
		void addCalcValueHandler(ICalcValueHandler handler);
		void removeCalcValueHandler(ICalcValueHandler handler);
	}
}
