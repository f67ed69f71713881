/*
 * An ISubject that writes audit entries, either from an event id with two data objects or from
 * name-addressable info.
 */
using System;
using Swaf.Container;

namespace Swaf.Logging
{

	public interface IAudit : ISubject
	{
		void write(String eventId, Object data1, Object data2);
		void write(INameAddressSupport info);
	}

}
