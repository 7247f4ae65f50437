/*
 * Shows the two advisors in the program: the next-step line on the 追踪 tab, refreshed by the
 * timer from a scan of all loaded creatures, and taming or care advice for the creature selected
 * in the results or the roster.
 */
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm
{
    private DateTime _lastNextStepRefresh = DateTime.MinValue;

    private void RefreshNextStep()
    {
        _lastNextStepRefresh = DateTime.UtcNow;
        if (!TryGetPlayerPosition(out var me)) return;
        var ambient = _ark!.ScanCreatures(2000);
        _nextStepLabel.Text = "下一步: " + DinoAdvisor.BuildNextStep(ambient, me, _adviceGoal.SelectedItem?.ToString() ?? "常规",
            (int)_highLevelMinimum.Value, _tracked, _waypoints.FirstOrDefault(x => x.IsBase), _threatWarnings.Checked, (double)_threatRadius.Value);
    }

    /// <summary>
    /// A tame gets care advice from its live readings when they can be read; any other creature
    /// gets the species' taming advice from the row.
    /// </summary>
    private void ShowTamingAdvice(ListView list)
    {
        if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not SearchHit hit || string.IsNullOrWhiteSpace(hit.TameState)) return;
        var advice = hit.TameState == "已驯服  " && _ark?.Ready == true && _ark.TryInspectDino(hit.Address, out var snapshot)
            ? DinoTamingAdvisor.GetTameCareAdvice(snapshot)
            : DinoTamingAdvisor.GetAdvice(hit.DisplayName, hit.Level, hit.TameState, hit.Gender, hit.Sleeping);
        _tamingAdvice.Text = $"{TargetName(hit)}: {advice.Method.Trim()} • 首选食物: {advice.PreferredFood.Trim()}\n"
            + $"准备: {advice.Prep.Trim()}\n下一步: {advice.NextStep.Trim()}";
    }
}
