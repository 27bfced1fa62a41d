/*
 * HRESULT codes the overlay handler returns to the shell.
 */
namespace ShellExtension
{
    class Const
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        /// <summary>
        /// unchecked lets the high-bit failure code fit a negative int.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);
    }
}
