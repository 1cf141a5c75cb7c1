/*
 * A console entry point that reads NewRRS.json from the working folder and builds source and
 * target sides from its Source and Target strings. It runs one command through Synchro and prints
 * the resulting text. The exit code is 1 when the usage text is shown, 2 when a command throws,
 * and 0 otherwise. Run maps each command name to one Synchro call and picks which side or sides
 * that call gets.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewRRS;

// Cloud_RRS: runs one command of Synchro between the source and the target database named in NewRRS.json.
public static class Program
{
    private const string usage = @"Usage (in the folder of NewRRS.json): Cloud_RRS <command>
  FULL | EMIT_NO_UT_STORY | EMIT_ALL_WITH_GETTONI | EMIT_ALL_WITH_DUPLICATED <pa_medi>
  SHOW_DUPLICATED_PATIENTS | SHOW_DUPLICATED_PATIENTS_ONLY_SOURCE | SHOW_DUPLICATED_PATIENTS_ONLY_TARGET <pa_medi>
  FIX_DUPLICATED_PATIENTS | FIX_DUPLICATED_PATIENTS_ONLY_SOURCE | FIX_DUPLICATED_PATIENTS_ONLY_TARGET <pa_medi>
  GUEST <pa_medi> [delete]
  DELETE <pa_medi>
  BACKUP <pa_medi> [folder]
  RESTORE <folder>";

    public static int Main(string[] args)
    {
        // Every command needs a second argument, even RESTORE, whose folder is that argument, and
        // GUEST or BACKUP, whose third argument is optional.
        if (args.Length < 2)
        {
            Console.WriteLine(usage);
            return 1;
        }

        string json = File.ReadAllText("NewRRS.json");
        // The same text is read twice: here to fill the global settings before any side or Synchro
        // exists, then as a JObject for the two connection strings.
        JsonConvert.PopulateObject(json, Settings.global);
        JObject settings = JObject.Parse(json);

        using (ILoggerFactory factory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true)))
        {
            ILogger logger = factory.CreateLogger("Cloud_RRS");
            try
            {
                MilleRRS source = new MilleRRS((string)settings["Source"], logger);
                MilleRRS target = new MilleRRS((string)settings["Target"], logger);
                // Blocking on the task makes Main wait for the whole command. GetResult rethrows
                // the task's own exception rather than an AggregateException, and the catch below
                // logs it.
                string result = Run(new Synchro(logger, new ConsoleView()), source, target, args).GetAwaiter().GetResult();
                if (result == null)
                {
                    Console.WriteLine(usage);
                    return 1;
                }
                Console.WriteLine(result);
            }
            catch (Exception e)
            {
                logger.LogError(e.ToString());
                return 2;
            }
        }
        return 0;
    }

    // Runs the command and returns what the call returns, or null for a command that is not one.
    public static async Task<string> Run(Synchro synchro, RRS source, RRS target, string[] args)
    {
        // Upper-casing makes command names case-insensitive, so "full" runs FULL.
        string command = args[0].ToUpper();
        string argument = args[1];
        // This is true only for the FIX_ variants; the SHOW_ ones share their case labels and call
        // with false, so they only count.
        bool fix = command.StartsWith("FIX_DUPLICATED_PATIENTS");

        switch (command)
        {
            case "FULL":
            case "EMIT_NO_UT_STORY":
            case "EMIT_ALL_WITH_GETTONI":
            case "EMIT_ALL_WITH_DUPLICATED":
                // Enum.Parse is case-sensitive by default and throws unless synchro_type has a
                // member spelled like the upper-cased command.
                return await synchro.Synchro_Doctor(argument, source, target, (Synchro.synchro_type)Enum.Parse(typeof(Synchro.synchro_type), command));
            case "SHOW_DUPLICATED_PATIENTS":
            case "FIX_DUPLICATED_PATIENTS":
                // The source is searched first and the target only after it finishes. With 3 and 0
                // found, the text is "source: 3, target: 0".
                long source_count = await synchro.Search_Duplicated_Patients(source, argument, true, fix);
                return "source: " + source_count + ", target: " + await synchro.Search_Duplicated_Patients(target, argument, true, fix);
            case "SHOW_DUPLICATED_PATIENTS_ONLY_SOURCE":
            case "FIX_DUPLICATED_PATIENTS_ONLY_SOURCE":
                return "source: " + await synchro.Search_Duplicated_Patients(source, argument, true, fix);
            case "SHOW_DUPLICATED_PATIENTS_ONLY_TARGET":
            case "FIX_DUPLICATED_PATIENTS_ONLY_TARGET":
                return "target: " + await synchro.Search_Duplicated_Patients(target, argument, true, fix);
            case "GUEST":
                // The third argument counts only when it is "delete" in any letter case; anything
                // else runs the guest synchronization without deleting.
                bool delete = args.Length > 2 && args[2].ToLower() == "delete";
                return await synchro.Synchro_Guest_Doctor(argument, source, target, Synchro.synchro_type.FULL, delete);
            case "DELETE":
                return await synchro.Delete_Doctor(argument, source);
            case "BACKUP":
                // The backup reads from the target. It passes null for the folder when none is
                // given and leaves the choice of a default to Backup_Doctor_DB.
                return await synchro.Backup_Doctor_DB(argument, target, "", args.Length > 2 ? args[2] : null);
            case "RESTORE":
                // The restore writes into the source side from the folder named by the second
                // argument.
                return await synchro.Restore_Doctor_DB(source, argument);
        }
        return null;
    }
}
