namespace TorleTo
{
    // A render and the file it finally became.
    public sealed class KeptRender
    {
        /// <summary>
        /// Both values are stored as given, and null is not rejected.
        /// </summary>
        public KeptRender(string render, string result) { Render = render; Result = result; }
        public string Render { get; }
        public string Result { get; }
    }

    // A prepared render's folder and file name.
    public sealed class PreparedRender
    {
        /// <summary>
        /// Both values are stored as given, and null is not rejected.
        /// </summary>
        public PreparedRender(string folder, string name) { Folder = folder; Name = name; }
        public string Folder { get; }
        public string Name { get; }
    }
}
