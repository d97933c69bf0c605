namespace ShadowSense.Services
{
    /// <summary>
    /// Data service operation result
    /// </summary>
    public struct DataServiceResult
    {
        /// <summary>
        /// OK is the only state treated as success; every other state, including any added later,
        /// counts as failure.
        /// </summary>
        public readonly DataServiceState State;
        public readonly string ErrorMsg;

        /// <summary>
        /// The error message is null unless the caller passes one, so a failure can carry no
        /// message.
        /// </summary>
        public DataServiceResult(DataServiceState state, string errorMsg = null)
        {
            State = state;
            ErrorMsg = errorMsg;
        }

        /// <summary>
        /// Indicates the operation has occurred successfully
        /// </summary>
        public bool Successful { get { return State == DataServiceState.OK; } }

        /// <summary>
        /// Indicates the operation has occurred unsuccessfully
        /// </summary>
        public bool Failed { get { return State != DataServiceState.OK; } }
    }

    /// <summary>
    /// Data service operation result
    /// </summary>
    public struct DataServiceResult<TData>
    {
        public readonly DataServiceState State;
        public readonly string ErrorMsg;
        public readonly TData Data;

        /// <summary>
        /// Data defaults to the type's default value, so on failure reference types come back null
        /// and callers must check Successful first.
        /// </summary>
        public DataServiceResult(DataServiceState state, string errorMsg = null, TData data = default(TData))
        {
            State = state;
            ErrorMsg = errorMsg;
            Data = data;
        }

        /// <summary>
        /// Indicates the operation has occurred successfully
        /// </summary>
        public bool Successful { get { return State == DataServiceState.OK; } }

        /// <summary>
        /// Indicates the operation has occurred unsuccessfully
        /// </summary>
        public bool Failed { get { return State != DataServiceState.OK; } }
    }
}
