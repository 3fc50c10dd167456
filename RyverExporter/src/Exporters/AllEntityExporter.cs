/*
 * Exports every entity kind in a fixed table, one after another, into its own child folder of the
 * given JSON export path. Each record pairs an API path to page through with an output folder name
 * and a comma-separated expand list. ExportEntities walks the table in order, writes progress to
 * the log and awaits each export before starting the next.
 */
using System.Threading.Tasks;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using RyverExporter.Properties;

namespace RyverExporter.Exporters
{
    /// <summary>
    /// The class has no instance state; its only shared data is the read-only record table.
    /// </summary>
    internal static class AllEntityExporter
    {
        // list of all paths and descriptions for objects we can export
        private static readonly string[][] entityRecords =
        {
            new [] { "activities", "Activities", ""},
            new [] { "commands", "Commands", "createUser,modifyUser,integration"},
            new [] { "files",    "Files" , "createUser,modifyUser,outAssociations,externalLinks,post,comment,task,taskComment,storage"}, 
            new [] { "forums",   "Forums" , "createUser,modifyUser,securityGroup,administratorsGroup,moderatorsGroup,board,members,externalLinks"}, 
            new [] { "integrations", "Integrations", "createUser,modifyUser,appUser"}, 
            new [] { "permissions", "Permissions", "role,activity"},
            new [] { "postComments", "TopicComments", "createUser,modifyUser,externalLinks,attachments,post"}, 
            new [] { "posts", "Topics", "createUser,modifyUser,externalLinks,comments,outAssociations,attachments,lastReplyUser"}, 
            new [] { "roles", "Roles", "createUser,modifyUser,permissions"}, 
            new [] { "securityGroups", "SecurityGroups", "createUser,modifyUser,users"}, 
            new [] { "signups", "Signups", ""},
            new [] { "storage", "Storage", "createUser,modifyUser,file"},
            new [] { "subscriptions", "Subscriptions", "createUser,modifyUser"},
            new [] { "systemJobs", "SystemJobs", ""},
            new [] { "taskBoards", "TaskBoards", "createUser,modifyUser,team,user,tasks,categories"},
            new [] { "taskCategories", "TaskCategories", "createUser,modifyUser,tasks,board"},
            new [] { "taskComments", "TaskComments", "createUser,modifyUser,attachments,task"},
            new [] { "tasks", "Tasks", "createUser,modifyUser,comments,subTasks,outAssociations,attachments,parent,category,board,assignees"}, 
            new [] { "users", "Users", "createUser,modifyUser,board,integration,externalLinks,phones,workrooms,notificationEndpoints,groups,tasks,workrooms/workroom"}, 
            new [] { "watches", "Watches", ""},
            new [] { "webhooks", "Webhooks", ""},
            new [] { "workroomMembers", "TeamMembers", "createUser,modifyUser,workroom,member"},
            new [] { "workrooms", "Teams", "createUser,modifyUser,securityGroup,administratorsGroup,moderatorsGroup,board,members,externalLinks"},
        };

        // uses method from EntityExporter to export all of the above owned by the same file structure
        // passes in HTML exporter as null
        internal static async Task ExportEntities(JsonExportPath entitiesJsonExportPath, ProgressOutput outputLog, RyverApi api)
        {
            outputLog.AddBlankLine();
            // The count comes from the table, so with its 23 records this logs "Exporting 23
            // entities".
            outputLog.Add($"Exporting {entityRecords.Length} entities");
            outputLog.AddBlankLine();
            foreach (var entityRecord in entityRecords)
            {
                // Each record should hold exactly three strings; a mismatch is only written to the
                // log and does not skip the record.
                if (entityRecord.Length != 3) outputLog.Add($"Internal issue - found {entityRecord.Length} entries in a entity resource record");
                // The first slot is the API path, for example "postComments", which is exported
                // into the folder "TopicComments".
                var pagedEntityPath = entityRecord[0];
                var outputPath      = entityRecord[1];
                // Several records, such as activities and watches, have an empty expand list,
                // which is passed through unchanged.
                var specialExpand   = entityRecord[2];
                outputLog.Add($"  {outputPath}");
                // Awaiting inside the loop keeps exports sequential, so each entity's log lines
                // appear under its own header; the four-space indent nests them below the
                // two-space header.
                await EntityExporter.ExportSkipPagedEntity(entitiesJsonExportPath.Child(outputPath), null, null, pagedEntityPath, outputPath, specialExpand, api, outputLog, "    ", LocaleStrings.ProducerNotice);
            }
            outputLog.AddBlankLine();
            // This line runs only after every export completes, because an exception from any
            // awaited export skips it.
            outputLog.Add("Finished exporting entities");
        }
    }
}
