using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Microsoft.Build.Utilities;

namespace TypeScriptLibGenerator
{
    internal class Program
    {
        #region Methods

        /// <summary>
        /// Empty entry point; the generator runs through the TsLibGen task.
        /// </summary>
        private static void Main(string[] args)
        {
             
        }

        #endregion
    }  
}

namespace JetBrains.ReSharper.Build.Tools
{
    using Microsoft.Build.Framework;

    using TypeScriptLibGenerator;

    public class TsLibGen : Task
    {
        #region Public Properties

        [Required]
        public ITaskItem InputFile { get; set; }

        [Required]
        public ITaskItem OutputFile { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns false after logging on any failure, so the build fails without an unhandled
        /// exception escaping the task.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                var inputFile = this.InputFile.GetMetadata("FullPath");
                if (string.IsNullOrEmpty(inputFile))
                {
                    throw new InvalidOperationException("The InputFile is required.");
                }

                // The input must already exist; a missing output file is fine because the
                // generator writes it.
                if (!File.Exists(inputFile))
                {
                    throw new InvalidOperationException(string.Format("The input file “{0}” could not be found.", inputFile));
                }

                // GetMetadata("FullPath") resolves a relative item spec against the project
                // directory, so the generator gets absolute paths.
                var outputFile = this.OutputFile.GetMetadata("FullPath");
                if (string.IsNullOrEmpty(outputFile))
                {
                    throw new InvalidOperationException("The OutputFile is required.");
                }

                var generator = new TsLibGenerator(inputFile, outputFile, this.Log);
                generator.Generate();
            }
            catch (Exception ex)
            {
                // The exception text and its stack trace go out as separate build errors.
                this.Log.LogError("Exception:" + ex);
                this.Log.LogError(ex.StackTrace);
                return false;
            }

            return true;
        }

        #endregion
    }
}
