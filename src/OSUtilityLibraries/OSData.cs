namespace OSUtilityLibraries
{
    /// <summary>
    /// Keys under which the add-in keeps its values in the host's settings.
    /// </summary>
    public static class OSData
    {
        public static class cfgKeys
        {
            /// <summary>The import field mapping, as the JSON of FormOSDataImport.OSSettings.</summary>
            public const string F_IMPMAPPING = "OSImpMapping";
        }
    }
}
