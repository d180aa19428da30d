namespace selmcrmi
{
    /// <summary>
    /// The product's resource strings of one module
    /// </summary>
    public class ResStrings
    {
        public string Module { get; private set; }

        public void SetModule(string module)
        {
            Module = module;
        }
    }
}
