/*
 * Carries card-terminal status changes from the server to subscribers. ScardEventArgs bundles the
 * server, the slot number and the status. One process-wide ScardHandler holds two delegate lists
 * that are updated without locks. Notify calls every general subscriber synchronously and then,
 * only for Active status, starts each new-card subscriber asynchronously. ScardDrain subscribes to
 * the general event and prints each event to the console.
 */
using System;
using System.Collections.Generic;

using Subsembly.SmartCard;
using DradeVik.Melrilin.Logger;


namespace DradeVik.Melrilin.Scard
{
    public class ScardEventArgs : EventArgs
    {
        readonly ScardServer server;
        readonly int device;
        readonly ScStatus status;
        internal ScardEventArgs(ScardServer server, int device, ScStatus status)
        {
           this.server = server;
           this.device = device;
           this.status = status;
        }
        public string CardStatusText()
        {
            // Only statuses that compare at or below Locked in the enum produce text; any later
            // value gives null. The device number is reduced modulo 255, so slot 3 prints as 3 but
            // slot 256 would print as 1.
            if (status <= ScStatus.Locked)
                return String.Format("Status (Device {0}): {1}", device % 255, status);
            return null;
        }
        /// <summary>
        /// name of card terminal which triggered the event; if operation not activated, name might be null
        /// in this case you can ask the server to return the last characterization
        /// </summary>
        public string CurrentCardTerminalName { get { return server.CurrentCardTerminalName; } }
        internal ScardServer Server { get { return server; } }
        internal int Device { get { return device; } }
        public ScStatus Status { get { return status; } }
    }
    public class ScardHandler
    {
        /// <summary>
        /// The instance is created eagerly by the type initializer, and the private constructor
        /// below keeps it the only one.
        /// </summary>
        static readonly ScardHandler theOneHandler = new ScardHandler();

        public static ScardHandler getInstance()
        {
            return theOneHandler;
        }
        private ScardHandler() { }
        ScardEventHandler scardevent;
        public event ScardEventHandler ScardEvent
        {
            // A compare-and-swap loop: read the current list, build the combined delegate, and
            // store it only if the field still holds what was read; if another thread changed it
            // in between, the loop retries with the new value. Delegate.Combine with a null list
            // simply yields the added handler.
            add { ScardEventHandler handler; ScardEventHandler assumed;
                do
                {
                    handler = scardevent;
                    ScardEventHandler updated = (ScardEventHandler)Delegate.Combine(handler, value);
                    assumed = System.Threading.Interlocked.CompareExchange<ScardEventHandler>(ref scardevent, updated, handler);
                }
                while (assumed != handler);   // until exchanged successful
            }
            // Same retry loop as add; Delegate.Remove returns null once the last handler is gone,
            // which Notify treats as no subscribers.
            remove { ScardEventHandler handler; ScardEventHandler assumed;
                do
                {
                    handler = scardevent;
                    ScardEventHandler updated = (ScardEventHandler)Delegate.Remove(handler, value);
                    assumed = System.Threading.Interlocked.CompareExchange<ScardEventHandler>(ref scardevent, updated, handler);
                }
               while (assumed != handler);              // until exchanged successful
            }
        }
        ScardNewCardEventHandler scardnew;
        public event ScardNewCardEventHandler ScardNewCardEvent
        {
            add { ScardNewCardEventHandler handler; ScardNewCardEventHandler assumed;
                do
                {
                    handler = scardnew;
                    ScardNewCardEventHandler updated = (ScardNewCardEventHandler)Delegate.Combine(handler, value);
                    assumed = System.Threading.Interlocked.CompareExchange<ScardNewCardEventHandler>(ref scardnew, updated, handler);
                }
                while (assumed != handler);   // until exchanged successful
            }
            remove { ScardNewCardEventHandler handler; ScardNewCardEventHandler assumed;
                do
                {
                    handler = scardnew;
                    ScardNewCardEventHandler updated = (ScardNewCardEventHandler)Delegate.Remove(handler, value);
                    assumed = System.Threading.Interlocked.CompareExchange<ScardNewCardEventHandler>(ref scardnew, updated, handler);
                }
                while (assumed != handler);   // until exchanged successful
            }
        }
        internal void Notify(object sender, ScardEventArgs e)
        {
            // The field is copied to a local so that a concurrent remove, which may set it to
            // null, cannot strike between the null check and the call. An exception thrown by a
            // subscriber propagates out of Notify and skips the new-card handlers.
            ScardEventHandler cardevent = scardevent;
            if (cardevent != null)
                cardevent(sender, e);
            if (e.Status == ScStatus.Active)
            {
                ScardNewCardEventHandler cardnew = scardnew;
                if (cardnew != null)                    // do not slow it down
                    foreach (ScardNewCardEventHandler one in cardnew.GetInvocationList())
                        one.BeginInvoke(sender, e, null, null);
            }
        }
    }
    class ScardDrain
    {
        internal ScardDrain()
        {
            // Subscribing here makes the singleton handler hold a reference to every drain that is
            // created.
            ScardHandler.getInstance().ScardEvent += new ScardEventHandler(ScardEventOccured);
        }
        internal void ScardEventOccured(object sender, ScardEventArgs e)
        {
            Console.WriteLine("ScardEvent Device {0}, Status {1}", e.Device, e.Status);
        }
    }
}
