namespace App.Core
{
    /// <summary>
    /// Has no members beyond an empty constructor.
    /// </summary>
    internal class BootstrapHelper
    {
        public BootstrapHelper()
        {
        }
    }
}
