/*
 * Runs with parallel arrays of parameter values and their types.
 */
using System;

namespace Swaf.Workflow
{
	public interface ISimpleInstruction 
	{
		void execute(Object[] passedParams, Type[] passedParamTypes);
	}
}
