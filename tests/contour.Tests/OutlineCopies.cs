public partial class PrefabTests
{
    /// <summary>
    /// Child object name of the single outline copy the plugin creates.
    /// </summary>
    private static readonly string[] OutlineCopies = { "NeonOutline" };
}
