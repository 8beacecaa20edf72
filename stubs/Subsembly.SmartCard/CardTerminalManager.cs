// Replacement for the Subsembly SmartCard API's terminal manager (the API is not to be had),
// with the stand-in card terminal: one slot, into which a card image is put and pulled out
// through InsertCard / RemoveCard, raising the events a terminal raises.
using System;
using System.IO;

namespace Subsembly.SmartCard
{
    public delegate void CardTerminalEventHandler(object aSender, CardTerminalEventArgs aEventArgs);

    public class CardTerminalEventArgs : EventArgs
    {
        readonly CardTerminalSlot slot;
        internal CardTerminalEventArgs(CardTerminalSlot slot)
        {
            this.slot = slot;
        }
        public CardTerminalSlot Slot { get { return slot; } }
    }

    /// <summary>
    /// the stand-in terminal with its one slot
    /// </summary>
    public class CardTerminalManager
    {
        static readonly CardTerminalManager singleton = new CardTerminalManager();
        readonly CardTerminalSlot slot = new CardTerminalSlot("Stand-in Card Terminal", 0);

        private CardTerminalManager() { }

        public static CardTerminalManager Singleton { get { return singleton; } }

        public event CardTerminalEventHandler CardInsertedEvent;
        public event CardTerminalEventHandler CardRemovedEvent;

        /// <summary>
        /// starts the terminal; the stand-in's one slot is there from the start
        /// </summary>
        /// <returns>count of slots</returns>
        public int Startup(bool registerTerminals)
        {
            return SlotCount;
        }

        public int SlotCount { get { return 1; } }

        /// <summary>
        /// put a card into the slot: its files come from a card image in the DDD layout
        /// </summary>
        /// <param name="path">card image</param>
        public void InsertCard(string path)
        {
            InsertCard(path, 0);
        }

        /// <summary>
        /// put a card into the slot that answers only after the given count of failed acquires
        /// </summary>
        public void InsertCard(string path, int failingAcquires)
        {
            slot.FailingAcquires = failingAcquires;
            slot.Card = new TachographCard(File.ReadAllBytes(path));
            if (CardInsertedEvent != null)
                CardInsertedEvent(this, new CardTerminalEventArgs(slot));
        }

        /// <summary>
        /// pull the card out of the slot
        /// </summary>
        public void RemoveCard()
        {
            slot.Card = null;
            if (CardRemovedEvent != null)
                CardRemovedEvent(this, new CardTerminalEventArgs(slot));
        }
    }
}
