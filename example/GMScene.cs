// Scene builder (being written).
namespace Example
{
    /// <summary>Builds the scene's objects.</summary>
    public static class GMScene
    {
        /// <summary>Creates the scene's root objects.</summary>
        public static void Build()
        {
        }
    }
}
