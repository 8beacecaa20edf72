// Replacement for the Subsembly SmartCard API's card slot and card handle (the API is not to be had):
// they reach the stand-in card that lies in the stand-in terminal's slot.
using System;

namespace Subsembly.SmartCard
{
    public enum CardTypes
    {
        ISO_7816_CARD,
        SYNCHRONOUS_CARD
    }

    public enum CardActivationResult
    {
        Success = 0,
        NoCard,
        UnsupportedCard
    }

    public class CardTerminalSlot
    {
        readonly string name;
        readonly int number;
        internal volatile TachographCard Card;
        /// <summary>acquires that fail before a card just put in answers, as on a slow terminal</summary>
        internal int FailingAcquires;

        internal CardTerminalSlot(string name, int number)
        {
            this.name = name;
            this.number = number;
        }

        public string CardTerminalName { get { return name; } }
        public int SlotNumber { get { return number; } }

        /// <summary>
        /// connect to the card in the slot
        /// </summary>
        /// <returns>handle of the card or null, with the reason in result</returns>
        public CardHandle AcquireCard(CardTypes cardType, out CardActivationResult result)
        {
            TachographCard card = Card;
            if (card == null)
                result = CardActivationResult.NoCard;
            else if (cardType != CardTypes.ISO_7816_CARD)
                result = CardActivationResult.UnsupportedCard;
            else if (FailingAcquires > 0)
            {
                FailingAcquires--;
                result = CardActivationResult.NoCard;
            }
            else
            {
                result = CardActivationResult.Success;
                return new CardHandle(this, card);
            }
            return null;
        }
    }

    public class CardHandle : IDisposable
    {
        readonly CardTerminalSlot slot;
        readonly TachographCard card;
        bool released;

        internal CardHandle(CardTerminalSlot slot, TachographCard card)
        {
            this.slot = slot;
            this.card = card;
        }

        public CardTerminalSlot Slot { get { return slot; } }

        /// <summary>
        /// true once the handle is released or its card has left the slot
        /// </summary>
        public bool IsInvalid { get { return released || slot.Card != card; } }

        public void Disconnect()
        {
            released = true;
        }

        public void Dispose()
        {
            released = true;
        }

        public bool Reset()
        {
            card.Reset();
            return true;
        }

        public CardResponseAPDU SendCommand(CardCommandAPDU command)
        {
            return card.Answer(command);
        }
    }
}
