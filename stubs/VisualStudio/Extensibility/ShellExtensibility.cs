// Stand-in for VisualStudio.Extensibility's shell API (Microsoft.VisualStudio.Extensibility.Shell: ShellExtensibility,
// PromptOptions): tool windows, prompts and dialogs, shown by the stand-in as text.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility.ToolWindows;
using Microsoft.VisualStudio.RpcContracts.Notifications;
using Microsoft.VisualStudio.RpcContracts.RemoteUI;
using Microsoft.VisualStudio.Shell.StandIn;

namespace Microsoft.VisualStudio.Extensibility.Shell
{
    /// <summary>The shell API of an extension.</summary>
    public sealed class ShellExtensibility
    {
        private readonly VisualStudioExtensibility _extensibility;

        internal ShellExtensibility(VisualStudioExtensibility extensibility)
        {
            _extensibility = extensibility;
        }

        /// <summary>Shows the tool window, created the first time.</summary>
        public Task ShowToolWindowAsync<TToolWindow>(bool activate, CancellationToken cancellationToken)
            where TToolWindow : ToolWindow =>
            VisualStudioStandIn.ShowToolWindowAsync(typeof(TToolWindow), _extensibility, cancellationToken);

        /// <summary>Asks the user to pick one of the choices; the task ends with its value.</summary>
        public async Task<TResult> ShowPromptAsync<TResult>(string message, PromptOptions<TResult> options, CancellationToken cancellationToken)
        {
            StandInPrompt prompt = new StandInPrompt(
                message,
                options.Choices.Select(c => c.Key).ToList(),
                options.Choices.Select(c => (object)c.Value).ToList(),
                options.DefaultChoiceIndex,
                options.DismissedReturns);
            return (TResult)await VisualStudioStandIn.ShowPromptAsync(prompt, cancellationToken);
        }

        /// <summary>Shows a modal dialog until the user closes it or <paramref name="closeToken"/> is cancelled.</summary>
        public Task<DialogResult> ShowDialogAsync(IRemoteUserControl content, string title, DialogOption options, CancellationToken closeToken) =>
            VisualStudioStandIn.ShowDialogAsync(content, title, options, closeToken);
    }

    /// <summary>The choices of a prompt.</summary>
    public class PromptOptions<TResult>
    {
        /// <summary>Gets the choices, by title.</summary>
        public PromptChoiceCollection<TResult> Choices { get; } = new PromptChoiceCollection<TResult>();

        /// <summary>Gets or sets the index of the default choice.</summary>
        public int DefaultChoiceIndex { get; set; }

        /// <summary>Gets or sets the value returned when the prompt is dismissed.</summary>
        public TResult DismissedReturns { get; set; }
    }

    /// <summary>The choices of a prompt, in order.</summary>
    public sealed class PromptChoiceCollection<TResult> : List<KeyValuePair<string, TResult>>
    {
        /// <summary>Adds a choice.</summary>
        public void Add(string title, TResult value) => Add(new KeyValuePair<string, TResult>(title, value));
    }
}
