using System;
using Swaf.Gui;
using Swaf.Crypto;

namespace Swaf.Gui
{
    /// <summary>
    /// Provides control level support for visible widgets.  Many of the methods defined
    /// within here mirror existing gui functionality.
    /// </summary>
    public interface IGuiWidget : IGuiElement
    {
         /// <summary>
         /// The GUI technology this widget uses.
         /// </summary>
         GuiType WidgetType { get; }

         /// <summary>
         /// Smallest size that fits within the parent context.
         /// </summary>
         NumericPair MinimumSize( object parentContext );

         /// <summary>
         /// The underlying native control.
         /// </summary>
         object Ctl { get; }

        /// <summary>
        /// Name of the property that holds the control's value.
        /// </summary>
        string ValueProperty { get; }

        /// <summary>
        /// Moves and sizes the widget to the given rectangle.
        /// </summary>
        void sizePositionTo( Rect r ) ;

        /// <summary>
        /// Suspends redraws; pair each call with enableUpdate.
        /// </summary>
        void disableUpdate();

        /// <summary>
        /// Resumes redraws.
        /// </summary>
        void enableUpdate() ;

        /// <summary>
        /// Shows the widget at the location.
        /// </summary>
        void show(ILocation location);

        /// <summary>
        /// Hides the widget.
        /// </summary>
        void hide() ;

        /// <summary>
        /// Attaches observer to the named event.
        /// </summary>
        void addObserver(string eventName, Delegate observer) ;

        /// <summary>
        /// Detaches observer from the named event.
        /// </summary>
        void removeObserver(string eventName, Delegate observer );

        /// <summary>
        /// The layout that contains this widget.
        /// </summary>
        ILayoutManager ParentLayout { get; set; }
    }
}
