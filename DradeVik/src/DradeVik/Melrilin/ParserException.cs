using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DradeVik.Melrilin 
{
    /// <summary>
    /// Represents errors that occur while parsing card or micro-controller content.
    /// </summary>
    [Serializable]
	public class ParserException : Exception 	{
        /// <summary>
        /// Gets/sets the message nbr.
        /// </summary>
        /// <value>The message nbr.</value>
        public int MessageNbr { get; set; }

        /// <summary>
        /// Gets/sets the message args.
        /// </summary>
        /// <value>The message args.</value>
        public object[] Args { get; set; }

        /// <summary>
        /// Args stays null here; it is only set by the params overload.
        /// </summary>
        public ParserException(int messageNbr, string message) : base(message) {
            this.MessageNbr = messageNbr;
        }

        /// <summary>
        /// A call with no extra arguments binds to the two-argument constructor instead, so Args is
        /// not set to an empty array.
        /// </summary>
        public ParserException(int messageNbr, string message, params object[] args)
            : this(messageNbr, message) {
            this.Args = args;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParserException"/> class.
        /// </summary>
        public ParserException () {	}

        /// <summary>
        /// Initializes a new instance of the <see cref="ParserException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
		public ParserException ( string message ) : base ( message ) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ParserException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public ParserException (string message, System.Exception inner) : base(message, inner) {}

		// A constructor is needed for serialization when an exception propagates
		// from a remoting server to the client.
        protected ParserException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}
    }
}
