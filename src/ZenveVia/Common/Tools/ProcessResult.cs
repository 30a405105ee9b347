/*
 * Serializable outcome of running a process: whether it completed, its exit code, the captured
 * lines and a failure message. Two factories build completed or failed results, falling back to
 * the shared empty output. Status maps completion and exit code to three outcomes. The text
 * helpers format the captured lines, optionally prefixing error lines, and append the failure
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace ZenveVia.Common.Tools
{
	[DataContract]
	public class ProcessResult
	{
        [DataMember]
		public int ExitCode { get; set; } = -1;

        [DataMember]
		public bool IsCompletedCorrectly { get; set; }

        [DataMember] 
		public ProcessOutput Output { get; set; } = new ProcessOutput();

        [DataMember]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// True when any entry is Error or Exception, regardless of the exit code.
		/// </summary>
		public bool HadErrors => Output.Entries.Any(t => t.Kind.IsFailure());

		public ProcessResultStatus Status
		{
			get
			{
				// Example: a completed run with exit code 0 gives Success, exit code 1 gives
				// Error, and exit code 2 or an incomplete run gives Failure.
				if (IsCompletedCorrectly &&
					ExitCode == 0)
				{
					return ProcessResultStatus.Success;
				}
				else if (IsCompletedCorrectly &&
						 ExitCode == 1)
				{
					return ProcessResultStatus.Error;
				}
				else
				{
					return ProcessResultStatus.Failure;
				}
			}
		}

		internal IReadOnlyList<ProcessOutputEntry> Lines => Output.Entries;

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.AppendLine(IsCompletedCorrectly
				? $"The process has completed correctly with exit code '{ExitCode}'."
				: "The process has completed incorrectly with message '" + ErrorMessage + "'");

            Output.ToString( sb, "", "");

			return sb.ToString();
		}

        public string ToAllOutput()
        {
            // ErrorMessage is appended even when null, which adds just an empty line.
            return Output
                .ToString(new StringBuilder())
                .AppendLine(ErrorMessage)
                .ToString();
        }

        public string ToAllOutputWithPrefix()
        {
            return Output
                .ToString(new StringBuilder(), "","error> ")
                .AppendLine(ErrorMessage)
                .ToString();
        }

        /// <summary>
        /// GetOutput is called once; a null builder falls back to the shared empty output.
        /// </summary>
        public static ProcessResult CreateCompleted(int exitCode, ProcessOutputBuilder output = null)
			=> new ProcessResult
			{
				IsCompletedCorrectly = true,
				ExitCode = exitCode,
				Output = output?.GetOutput() ?? ProcessOutput.Empty
			};

		public static ProcessResult CreateFailed(string errorMessage, ProcessOutputBuilder output = null)
			=> new ProcessResult
			{
				IsCompletedCorrectly = false,
				ErrorMessage = errorMessage,
				Output = output?.GetOutput() ?? ProcessOutput.Empty
			};
	}
}
