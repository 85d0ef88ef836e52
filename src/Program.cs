/*
 * Turns the command line into a list of converter jobs and runs them in order. A plain verb gives
 * one job from its parsed options. The XML verb reads a stored job or job list from a file
 * instead. Each job is checked before a Converter is built from its input file, output folder,
 * scene split and display setting. A job that fails its check is reported and skipped, so later
 * jobs still run, but the exit code becomes 1.
 */
using System;
using System.Collections.Generic;
using CommandLine;

namespace CZItoTIFFConverter
{
    /// <summary>
    /// The start: parses the verb and its options, then checks and converts each job. Returns
    /// non-zero after help, a failed parse, an unreadable job file or a job that fails its checks.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string invokedVerb = null;
            object invokedVerbOptions = null;
            Options options = new Options();
            // The callback is the only route by which the chosen verb name and its filled options
            // object leave the parser.
            if (!Parser.Default.ParseArguments(args, options, (verb, verbOptions) =>
            {
                invokedVerb = verb;
                invokedVerbOptions = verbOptions;
            }))
            {
                return 1;
            }

            List<CZItoTIFFOptions> jobs = new List<CZItoTIFFOptions>();
            if (invokedVerb == "XML")
            {
                XMLOptions xmlOptions = (XMLOptions)invokedVerbOptions;
                // The result is told apart by type below: a string is an error message, a JobList
                // runs as a batch, and anything else is cast to a single job.
                object fromFile = Options.Deserialize(xmlOptions.XMLFile);
                if (fromFile is string)
                {
                    Console.WriteLine(fromFile);
                    return 1;
                }
                if (fromFile is Options.JobList)
                {
                    // A job list runs as it is; -i and -o are ignored.
                    jobs.AddRange(((Options.JobList)fromFile).ConverterJobs ?? new CZItoTIFFOptions[0]);
                }
                else
                {
                    // The job built from the stored one takes the command-line input file and
                    // output folder where those were given, in place of the file's values.
                    CZItoTIFFOptions job = new CZItoTIFFOptions((CZItoTIFFOptions)fromFile);
                    if (xmlOptions.InputFile != null)
                        job.InputFile = xmlOptions.InputFile;
                    if (xmlOptions.OutputFolder != null)
                        job.OutputFolder = xmlOptions.OutputFolder;
                    jobs.Add(job);
                }
            }
            else
            {
                // The cast throws for any verb whose options object is not a CZItoTIFFOptions.
                jobs.Add((CZItoTIFFOptions)invokedVerbOptions);
            }

            int exitCode = 0;
            foreach (CZItoTIFFOptions job in jobs)
            {
                string reason = Options.CheckOptions(job);
                // An empty string means the job passed every check; any other text is the reason
                // it failed.
                if (reason != "")
                {
                    Console.WriteLine(reason);
                    exitCode = 1;
                    continue;
                }
                Converter converter = new Converter(job.InputFile, job.OutputFolder, job.SplitScenes, job.DisplaySetting);
                converter.NumWriters = job.Writers;
                converter.Convert();
            }
            return exitCode;
        }
    }
}
