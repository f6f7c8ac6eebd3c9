/*
 * Holds a named multiplier value with its raw text; Value defaults to 1.0.
 */
namespace MidgardPlusLauncher.Core
{
    public sealed class MultiplierItem
    {
        public string Name;
        /// <summary>
        /// False until Name is assigned, because Name starts as null.
        /// </summary>
        public bool Valid { get { return Name != null; } }
        public double Value = 1.0;
        public string Raw = "";
    }
}
