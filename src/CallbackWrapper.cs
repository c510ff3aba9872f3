using System;

namespace SerialNET {
	internal class CallbackWrapper {
		private Port m_parent = null;
		internal bool DoOnRead = false;
		internal bool DoOnCTS = false;
		internal bool DoOnDSR = false;
		internal bool DoOnRI = false;
		internal bool DoOnDCD = false;
		internal bool DoOnForceClose = false;
		internal string Data = null;
		internal bool State = false;
		internal int ErrorCode = 0;

		/// <summary>
		/// Holds one pending event for the owning Port. Exactly one DoOn flag is set, and Data,
		/// State or ErrorCode carries that event's value.
		/// </summary>
		internal CallbackWrapper(Port parent) {
			m_parent = parent;
		}

		/// <summary>
		/// This has the EventHandler signature so that Control.BeginInvoke can run it on the UI thread.
		/// DoEvent then raises the event there.
		/// </summary>
		internal void ChangeToMainThread(object o, EventArgs ea) {
			m_parent.DoEvent(this);
		}
	}
}
