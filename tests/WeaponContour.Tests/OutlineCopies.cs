public partial class PrefabTests
{
    /// <summary>
    /// Child object names of the outline copies the plugin creates for items.
    /// </summary>
    private static readonly string[] OutlineCopies = { "Outline_Blade", "Outline_Hilt" };
}
