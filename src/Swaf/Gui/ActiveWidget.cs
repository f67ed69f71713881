using System;

namespace Swaf.Gui
{
	/// <summary>
	/// Description of ActiveWidget.
	/// ActiveWidget associates a widget with a bpc - its an incredibly small class in case
	/// we want to add things, like when a widget is activated, close it, etc.
	/// </summary>
	public class ActiveWidget
	{
		protected IBizProcCoordinator m_bpc;
		//Maintains the state at the time the widget was built, so it can be re-constructed as needed.
		protected WidgetOfflineState m_offlineState;
		public IWidget Widget;
		
		//used by visitor to assist in not putting two complex widgets on a page.
		protected	bool	m_createdFromPage;

		public bool CreatedFromPage
		{
			get {return m_createdFromPage;}
			set {m_createdFromPage = value;}
		}

		/// <summary>
		/// This constructor is used when an ActiveWidget is used from a BPC.
		/// </summary>
		public ActiveWidget(IWidget widget, IBizProcCoordinator bpc, WidgetOfflineState offlineState)
		{
			// Only this constructor marks the widget as created from a page; the deserialization
			// constructor leaves the flag false.
			CreatedFromPage = true;
			Widget = widget;
			setup(bpc, offlineState);
	
			//Signal BPC that an active widget was created.
			if (bpc.HostView != null)
				bpc.HostView.WidgetCreated(this);
		}

		/// <summary>
		/// This is used after one is deserialized.
		/// </summary>
		public ActiveWidget(IBizProcCoordinator bpc, WidgetOfflineState offlineState) 
		{
			completeSetup(bpc, offlineState);
		}

		/// <summary>
		/// For a coordinator that registers the ActiveWidget before its widget is created, then
		/// calls completeSetup.
		/// </summary>
		public ActiveWidget()
		{
		}

		public void completeSetup(IBizProcCoordinator bpc, WidgetOfflineState offlineState)
		{
			setup(bpc, offlineState);
			//Only allocate a widget when ready to be presented again
			Widget = Cmn.callCtor(offlineState.FullyQualifiedClassName, new Type[] {typeof(ActiveWidget)}, new object[] {this}) as IWidget;
			

			// The host view is told only after Widget is assigned, so it never sees a null widget
			// from this path.
			if (bpc != null && bpc.HostView != null)
				bpc.HostView.WidgetCreated(this);
		}


		protected void setup(IBizProcCoordinator bpc, WidgetOfflineState offlineState)
		{
			m_bpc = bpc;
			m_offlineState = offlineState;
		}

		public WidgetOfflineState State
		{
			get {return m_offlineState;}
		}
	}
}
