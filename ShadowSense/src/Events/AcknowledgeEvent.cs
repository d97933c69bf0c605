/*
 * Event arguments reporting the outcome of an acknowledged operation as an id byte, an
 * AcknowledgeState and a retry count, with a generic subclass that also carries a TData payload.
 * Every non-copy constructor ends in the three-argument base constructor. Omitted parts become id
 * 0 and retries 0, and the parameterless form uses the Fail state. The generic class sets Data to
 * default(TData) when none is given.
 */
namespace ShadowSense.Events
{
    using System;

    public class AcknowledgeEvent:EventArgs
    {
        private byte id;
        private AcknowledgeState state;
        private int retries;

        /// <summary>
        /// A parameterless instance reports failure, not success.
        /// </summary>
        public AcknowledgeEvent()
            : this(0, AcknowledgeState.Fail, 0)
        {
        }

        public AcknowledgeEvent(AcknowledgeState state)
            : this(0, state, 0)
        {
        }

        public AcknowledgeEvent(AcknowledgeState state, int retries)
            : this(0, state, retries)
        {
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state)
            : this(id, state, 0)
        {
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state, int retries)
        {
            this.id = id;
            this.state = state;
            this.retries = retries;
        }

        /// <summary>
        /// Copies through the public getters, so the copy keeps id, state and retry count but never
        /// a Data payload, even when ae is the generic type.
        /// </summary>
        public AcknowledgeEvent(AcknowledgeEvent ae)
        {
            this.id = ae.Id;
            this.state = ae.State;
            this.retries = ae.Retries;
        }

        public byte Id
        {
            get { return this == null ? (byte)0 : this.id; }
        }

        public AcknowledgeState State
        {
            get { return this == null ? AcknowledgeState.Fail : this.state; }
        }

        public int Retries
        {
            get { return this == null ? 0 : this.retries; }
        }

        public bool Successful
        {
            get { return this.State == AcknowledgeState.Ok; }
        }

        /// <summary>
        /// True for every state other than Ok, so Failed is always the negation of Successful.
        /// </summary>
        public bool Failed
        {
            get { return this.State != AcknowledgeState.Ok; }
        }
    }

    /// <summary>
    /// Adds a read-only payload; each constructor passes id, state and retries on to the matching
    /// base constructor.
    /// </summary>
    public class AcknowledgeEvent<TData> : AcknowledgeEvent
    {
        private TData data;

        public AcknowledgeEvent()
            : base()
        {
            this.data = default(TData);
        }

        public AcknowledgeEvent(AcknowledgeState state)
            : base(state)
        {
            this.data = default(TData);
        }

        /// <summary>
        /// Goes through base(state), so id and retries stay 0.
        /// </summary>
        public AcknowledgeEvent(AcknowledgeState state, TData data)
            : base(state)
        {
            this.data = data;
        }

        public AcknowledgeEvent(AcknowledgeState state, int retries)
            : base(state, retries)
        {
            this.data = default(TData);
        }

        public AcknowledgeEvent(AcknowledgeState state, int retries, TData data)
            : base(state, retries)
        {
            this.data = data;
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state)
            : base(id, state)
        {
            this.data = default(TData);
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state, TData data)
            : base(id, state)
        {
            this.data = data;
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state, int retries)
            : base(id, state, retries)
        {
            this.data = default(TData);
        }

        public AcknowledgeEvent(byte id, AcknowledgeState state, int retries, TData data)
            : base(id, state, retries)
        {
            this.data = data;
        }

        public TData Data
        {
            get { return this == null ? default(TData) : this.data; }
        }
    }
}
