/*
 * A command whose text and image vary by CommandMode. It has child commands, an enabled flag,
 * change notification, and callbacks registered per mode and fired on highlight or selection.
 */
using System;

namespace Swaf.Gui{
		public interface ICommand{
		bool IsSeperator{get;}
		bool UseChildenAsStandins{get;}
		event CommandChanged OnChange;
		void registerTrigger(CommandMode mode, object callbackObj, String methodName);
		string getText(CommandMode mode);
		Uri getImageUrl(CommandMode mode);
		System.Collections.IList Children{get;}
		bool Enabled{get;set;}
		void triggerHighlight();
		void triggerSelection();
	}
}
