using System;

namespace Swaf.Gui
{
	public interface IGuiWidget : IGuiElement
	{
		// This returns the widget type
		GuiType WidgetType { get;}

		/// <summary>
		/// The parent context is passed so the size can depend on where the widget is placed.
		/// </summary>
		NumericPair MinimumSize(object parentContext);

		/// <summary>
		/// The underlying platform control wrapped by this widget.
		/// </summary>
		object Ctl{ get;}

		// Returns the object's property that is the "Value" object
		// so a "binding" operation can be made with it...

		// This for example would return 'Text' for a textbox
		string ValueProperty{ get;}

		// This positions and sizes a widget on screen
		void sizePositionTo(Rect r);

		/// <summary>
		/// Pairs with enableUpdate; calls are expected to be matched so batched changes are shown
		/// once.
		/// </summary>
		void disableUpdate();

		void enableUpdate();

		void show(ILocation location);
		void hide();


		/// <summary>
		/// Observers are keyed by event name, so removal needs the same name and delegate.
		/// </summary>
		void addObserver(String eventName, Delegate observer);
		void removeObserver(String eventName, Delegate observer);

		ILayoutManager ParentLayout { get; set;}

	}

}
