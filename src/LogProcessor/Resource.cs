namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>Names the embedded Resource.resources (Resource.resx) that ResourceHelper reads.</summary>
    class Resource
    {
    }
}
