/*
 * Writes an ASP.NET Web.sitemap file for a generated web project, listing one menu entry per
 * database table. Generate builds a directory path from the three properties and an app setting,
 * then builds the XML text, runs the directory and file setup helpers, and writes the file. Every
 * table node sits under a fixed Home then Settings hierarchy.
 */
namespace Effinator.Tasks.Commands
{
    using Domain;
    using Helper;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Text;

    public class SiteMapObject
    {
        #region Public Properties

        public IList<Table> DatabaseTables { get; set; }

        public string ProjectNamespace { get; set; }

        public string TargetLocation { get; set; }

        #endregion

        #region Constructors

        public SiteMapObject(IList<Table> databaseTables, string projectNamespace, string targetLocation)
        {
            DatabaseTables = databaseTables;
            ProjectNamespace = projectNamespace;
            TargetLocation = targetLocation;
        }

        #endregion

        #region Public Methods and Operators

        public void Generate()
        {
            // With TargetLocation "C:\out", ProjectNamespace "Shop" and a setting of "Web", the
            // result is "C:\out\Shop.Web"; a missing setting concatenates as empty, giving
            // "C:\out\Shop.".
            var directoryName = TargetLocation + "\\"
                                + ProjectNamespace + "."
                                + ConfigurationManager.AppSettings["GenericWebDirectorySuffix"];

            var fileContent = BuildSiteMapContent().ToString();

            LocalDirectory.Setup(directoryName);

            LocalFile.Setup(Path.Combine(directoryName, "Web.sitemap"));

            // WriteAllText replaces any existing Web.sitemap.
            File.WriteAllText(Path.Combine(directoryName, "Web.sitemap"), fileContent, Encoding.UTF8);
        }

        #endregion

        #region Methods

        private StringBuilder BuildSiteMapContent()
        {
            var fileContent = new StringBuilder();

            fileContent.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            fileContent.AppendLine("<siteMap xmlns=\"http://schemas.microsoft.com/AspNet/SiteMap-File-1.0\" >");
            fileContent.AppendLine("<siteMapNode title=\"Home\" >");
            fileContent.AppendLine("<siteMapNode title=\"Settings\" >");
            // Tables appear in list order; an empty list leaves Settings with no children, and a
            // null list throws.
            foreach (var table in DatabaseTables)
            {
                // The title uses the singular, proper-cased name, while the controller uses the
                // plural name, each pointing at Index.
                fileContent.AppendLine("  <siteMapNode title=\"" + table.Name.ToSingular().ToProperName() + "\" controller=\"" + table.Name.ToPlural() + "\" action=\"Index\" />");
            }
            // Closes Settings, then Home, mirroring the opening order.
            fileContent.AppendLine("</siteMapNode>");
            fileContent.AppendLine("</siteMapNode>");
            fileContent.AppendLine("</siteMap>");

            return fileContent;
        }

        #endregion
    }
}
