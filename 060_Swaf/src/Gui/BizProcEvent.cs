/*
 * Event signatures for business process notices, exceptions that carry the method name, and lists
 * of missing data names.
 */
using System;

namespace Swaf.Gui
{
	public delegate void BizProcEvent(object source);
	public delegate void BPException(object BaseBizProcess, string origMethodName, Exception e);
	public delegate void BPReqiredDataException(object bizProc, string [] missingData);
}
