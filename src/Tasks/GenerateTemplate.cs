/*
 * Reads table metadata from the database, either every table or only the named ones. For each
 * table it then runs seven generators in a fixed order, each writing into the target folder under
 * the project namespace. A framework layer is generated once before the tables, and a sitemap over
 * all tables can follow them. After each step a percentage and a message go through the caller's
 * BackgroundWorker.
 */
using System.Collections.Generic;
using System.Linq;
using Effinator.Queries;
using Effinator.Tasks.Commands;
using System;
using System.ComponentModel;
using Effinator.Domain;

namespace Effinator.Tasks
{
    public class GenerateTemplate
    {
        private string DatabaseConnectionString { get; set; }
        private string TargetLocation { get; set; }
        private string ProjectNamespace { get; set; }
        /// <summary>
        /// Used only for ReportProgress, so the worker must have WorkerReportsProgress set.
        /// </summary>
        private BackgroundWorker BackgroundWorker { get; set; }

        public GenerateTemplate(string databaseConnectionString, string projectNamespace, string targetLocation,
            BackgroundWorker backgroundWorker)
        {
            DatabaseConnectionString = databaseConnectionString;
            TargetLocation = targetLocation;
            ProjectNamespace = projectNamespace;
            BackgroundWorker = backgroundWorker;
        }

        /// <summary>
        /// starts generation of files for every table in schema
        /// </summary>
        /// <param name="includeSiteMap"></param>
        public void Start(bool? includeSiteMap)
        {
            // Reported before the database is read, so the status shows activity while metadata
            // loads.
            BackgroundWorker.ReportProgress(0, "Analyzing your database");
            var dbTable = new DatabaseTable(DatabaseConnectionString);
            var databaseTables = dbTable.GetAll();

            GenerateFiles(databaseTables, includeSiteMap);
        }


        /// <summary>
        /// starts generation of files based on the list of table names passed
        /// </summary>
        /// <param name="tableNames"></param>
        /// <param name="includeSiteMap"></param>
        public void Start(string[] tableNames, bool? includeSiteMap)
        {
            BackgroundWorker.ReportProgress(0, "Analyzing your database");
            var dbTable = new DatabaseTable(DatabaseConnectionString);
            // Only the listed names are looked up, unlike GetAll in the other overload.
            var databaseTables = dbTable.GetByTableNames(tableNames);

            GenerateFiles(databaseTables, includeSiteMap);
        }

        /// <summary>
        /// Generates all output files
        /// </summary>
        /// <param name="tables"></param>
        /// <param name="includeSiteMap"></param>
        private void GenerateFiles(IList<Table> tables, bool? includeSiteMap)
        {
            // Seven steps per table plus three fixed ones: framework, sitemap or skip, and
            // completed. With 2 tables, sum is 17, so the last report reaches 100.
            var sum = (tables.Count) * 7 + 3;
            // Starts at 1 so the first report, after the framework layer, is already above zero.
            var i = 1;

            //generic 
            var gen = new GenericObject(ProjectNamespace, TargetLocation);
            gen.Generate();
            BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                "Generating Framework Layer");
            i++;

            foreach (Table dbTable in tables)
            {
                //output files
                var controller = new ControllerObject(dbTable, ProjectNamespace, TargetLocation);
                controller.Generate();
                // Each report follows its generator's completion, so the message names a step that
                // has just finished.
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating Controller for", dbTable.Name));
                i++;

                var queryObject = new QueryObject(dbTable, ProjectNamespace, TargetLocation);
                queryObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating Query for", dbTable.Name));
                i++;

                var viewModelObject = new ViewModelObject(dbTable, ProjectNamespace, TargetLocation);
                viewModelObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating View Model for", dbTable.Name));
                i++;

                var viewObject = new ViewObject(dbTable, ProjectNamespace, TargetLocation);
                viewObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating View for", dbTable.Name));
                i++;

                var commandObject = new CommandObject(dbTable, ProjectNamespace, TargetLocation);
                commandObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating Command for", dbTable.Name));
                i++;

                var commandHandlerObject = new CommandHandlerObject(dbTable, ProjectNamespace, TargetLocation);
                commandHandlerObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating Command Handler for", dbTable.Name));
                i++;

                var repositoryObject = new RepositoryObject(dbTable, ProjectNamespace, TargetLocation);
                repositoryObject.Generate();
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    string.Format("{0} {1}", "Generating Repository for", dbTable.Name));
                i++;
            }

            //create sitemap if requested
            if (includeSiteMap != null && (bool)includeSiteMap)
            {
                var sitemapobj = new SiteMapObject(tables, ProjectNamespace, TargetLocation);
                sitemapobj.Generate();

                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    "Generating Sitemap");

                i++;
            }
            else
            {
                // Skipping still reports and advances i, so the final step lands exactly on sum.
                BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    "Skipping Sitemap");

                i++;
            }

            // Here i equals sum, giving 100 percent.
            BackgroundWorker.ReportProgress(CalculateProgress(i, sum),
                    "Completed");

            i++;
        }

        /// <summary>
        /// Calculates code generation progress
        /// </summary>
        /// <param name="i"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        private int CalculateProgress(int i, int maxValue)
        {
            // Convert.ToInt32 rounds to the nearest integer. With zero tables, sum is 3, and the
            // three reports give 33, 67 and 100; with sum 17, step 1 gives 5.88, which rounds to
            // 6.
            return Convert.ToInt32(((double)i / maxValue) * 100);
        }
    }
}
