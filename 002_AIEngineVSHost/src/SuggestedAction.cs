/*
 * Wraps a RefactoringItem as a Visual Studio light-bulb action. Invoking it runs a_2 on the item,
 * and the items returned by h() appear as a nested set of further SuggestedAction wrappers.
 */
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class SuggestedAction : ISuggestedAction, IDisposable, ITelemetryIdProvider<Guid>
{
    private RefactoringItem action;

    public SuggestedAction(RefactoringItem action)
    {
        this.action = action;
    }

    /// <summary>
    /// Underscores are doubled because a single underscore marks an access key in WPF menu text; a
    /// null b_2() result gives null.
    /// </summary>
    public string DisplayText => this.action.b_2()?.Replace("_", "__");

    public bool HasActionSets => !this.action.h().IsNullOrEmpty();

    public bool HasPreview => true;

    public string IconAutomationText => null;

    public ImageMoniker IconMoniker => default(ImageMoniker);

    public string InputGestureText => null;

    public void Dispose()
    {
    }

    public async Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
    {
        RefactoringItem[] nestedActions = this.action.h();
        // Nested items become one set titled with this item's b_2() text; a null or empty h()
        // gives an empty array.
        return ((!nestedActions.IsNullOrEmpty()) ? new SuggestedActionSet[1]
        {
            new SuggestedActionSet(nestedActions.Select((RefactoringItem item) => new SuggestedAction(item)), this.action.b_2())
        } : new SuggestedActionSet[0]);
    }

    public async Task<object> GetPreviewAsync(CancellationToken cancellationToken)
    {
        return null;
    }

    public void Invoke(CancellationToken cancellationToken)
    {
        this.action.a_2();
    }

    public bool TryGetTelemetryId(out Guid telemetryId)
    {
        telemetryId = Guid.Empty;
        return false;
    }
}
