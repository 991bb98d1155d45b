/*
 * Holds one process-wide static event for clearing text and raises it only when handlers are
 * subscribed, avoiding a null invocation.
 */
using System;

namespace RTX64Console {
    class ClearTextEventHandler {
        public static event EventHandler ClearTextEvent;

        public static void RaiseClearTextEvent(object sender, EventArgs args) {
            if (ClearTextEvent != null) {
                ClearTextEvent(sender, args);
            }
        }
    }
}
