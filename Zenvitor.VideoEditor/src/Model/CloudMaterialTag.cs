namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// Label ids that are not from the server: the "all" and "favourites" tabs, and the tag of the
    /// built-in materials.
    /// </summary>
    public enum CloudMaterialTag
    {
        MyFavourite = -3,
        All = -1,
        Normal = 0
    }
}
