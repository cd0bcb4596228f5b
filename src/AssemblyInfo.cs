namespace CalroVan
{
    abstract class AssemblyInfo
    {
        // Component Version
        internal const string Major = "1";
        internal const string Minor = "0";
        internal const string Build = "1";
        internal const string Revision = "0";
        internal const string BuildDate = "";  // build date
        internal const string RevDate = "10/04/2026";  // revision date
        internal const string Version = Major + "." + Minor + "." + Build + "." + Revision;
        internal const string FileVersion = Major + "." + Minor + "." + Build + "." + Revision;
        internal const string AssemblyVersion = Major + "." + Minor + "." + Build + "." + Revision;

        // Company Information
        internal const string CompanyName = "CalroVan";
        internal const string Copyright = "© Copyright " + CompanyName + " 2020-2030. All rights reserved";
        internal const string Author = "Jordan";
        internal const string Trademark = "lares 4.0";

        // Component Information
        internal const string ProductName = "VALSANO";
        internal const string ProductNameShort = "VALSANO";
        internal const string ProductFriendlyName = ProductNameShort + " - " + Trademark;
        internal const string Description = "MIP Plugin per il Controllo delle Centrali Anti-Intrusione lares 4.0 della CalroVan";
        internal const string Configuration = "Release";

        internal const string FullDescription = "MIP Plugin per il Controllo delle Centrali Anti-Intrusione lares 4.0 della CalroVan";
    }
}
