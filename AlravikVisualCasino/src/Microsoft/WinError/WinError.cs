namespace Microsoft.WinError
{
    /// <summary>
    /// Contains Windows error types.
    /// </summary>
    internal sealed class WinError
    {
        /// <summary>
        /// Indicates success.
        /// </summary>
        public const int NoError = 0;

        /// <summary>
        /// Indicates success.
        /// </summary>
        public const int S_Ok = 0;

        /// <summary>
        /// Indicates success, but a negative result.
        /// </summary>
        public const int S_False = 1;

        /// <summary>
        /// An unspecified error occurred.
        /// </summary>
        public const int E_Fail = unchecked((int)0x80004005);

        /// <summary>
        /// One or more arguments are invalid.
        /// </summary>
        public const int E_InvalidArg = unchecked((int)0x80070057);

        /// <summary>
        /// Invalid pointer.
        /// </summary>
        public const int E_Pointer = unchecked((int)0x80004003);

        /// <summary>
        /// No memory available.
        /// </summary>
        public const int E_OutOfMemory = unchecked((int)0x8007000E);

        /// <summary>
        /// The private constructor keeps this a holder of constants only. The failure codes have
        /// the high bit set, so the unchecked casts make them negative ints, while the success
        /// codes stay zero or positive.
        /// </summary>
        private WinError()
        {
        }
    }
}
