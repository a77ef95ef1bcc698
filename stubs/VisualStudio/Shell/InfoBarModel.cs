// Stand-in for Visual Studio's info bar models of Microsoft.VisualStudio.Shell (InfoBarModel, InfoBarTextSpan,
// InfoBarHyperlink, InfoBarButton): what an info bar says and offers.
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// The model of an info bar: its text, its actions and whether it has a close button.
    /// </summary>
    public class InfoBarModel : IVsInfoBar
    {
        /// <summary>Initializes a new instance of the <see cref="InfoBarModel"/> class.</summary>
        public InfoBarModel(IEnumerable<IVsInfoBarTextSpan> textSpans, IEnumerable<IVsInfoBarActionItem> actionItems, ImageMoniker image, bool isCloseButtonVisible = true)
        {
            TextSpans = textSpans.ToList();
            ActionItems = actionItems.ToList();
            IsCloseButtonVisible = isCloseButtonVisible;
        }

        /// <inheritdoc/>
        public IReadOnlyList<IVsInfoBarTextSpan> TextSpans { get; }

        /// <inheritdoc/>
        public IReadOnlyList<IVsInfoBarActionItem> ActionItems { get; }

        /// <inheritdoc/>
        public bool IsCloseButtonVisible { get; }
    }

    /// <summary>A text span of an info bar.</summary>
    public class InfoBarTextSpan : IVsInfoBarTextSpan
    {
        /// <summary>Initializes a new instance of the <see cref="InfoBarTextSpan"/> class.</summary>
        public InfoBarTextSpan(string text)
        {
            Text = text;
        }

        /// <inheritdoc/>
        public string Text { get; }
    }

    /// <summary>An action of an info bar.</summary>
    public abstract class InfoBarActionItem : InfoBarTextSpan, IVsInfoBarActionItem
    {
        /// <summary>Initializes a new instance of the <see cref="InfoBarActionItem"/> class.</summary>
        protected InfoBarActionItem(string text, object actionContext)
            : base(text)
        {
            ActionContext = actionContext;
        }

        /// <inheritdoc/>
        public object ActionContext { get; }
    }

    /// <summary>A link of an info bar.</summary>
    public class InfoBarHyperlink : InfoBarActionItem
    {
        /// <summary>Initializes a new instance of the <see cref="InfoBarHyperlink"/> class.</summary>
        public InfoBarHyperlink(string text, object actionContext)
            : base(text, actionContext)
        {
        }
    }

    /// <summary>A button of an info bar.</summary>
    public class InfoBarButton : InfoBarActionItem
    {
        /// <summary>Initializes a new instance of the <see cref="InfoBarButton"/> class.</summary>
        public InfoBarButton(string text, object actionContext)
            : base(text, actionContext)
        {
        }
    }
}
