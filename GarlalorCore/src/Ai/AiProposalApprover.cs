/*
 * Moves AI-proposed items into quarantine by first resolving each ID through the tool runner and
 * then passing it to the engine's quarantine store. The per-item results are added up into one
 * summary.
 */
using Garlalor.Core.Cleaning;

namespace Garlalor.Core.Ai;

/// <summary>AI が提案したカードの「削除」ボタンを押した瞬間の処理。
/// 対象は隔離領域へ動かす</summary>
public sealed class AiProposalApprover
{
    public QuarantineSummary Approve(IReadOnlyList<string> ids, ToolRunner tools, CleaningEngine engine)
    {
        int moved = 0, skipped = 0, records = 0;
        long bytes = 0;

        foreach (var id in ids)
        {
            // 渡ってきた ID はそのまま信じない。手元のスキャン結果にあるものだけ受け付ける
            if (!tools.TryResolve(id, out var target)) { skipped++; continue; }

            try
            {
                var outcome = engine.QuarantineStore().MoveToQuarantine(target);
                moved += outcome.MovedFiles;
                bytes += outcome.MovedBytes;
                skipped += outcome.Skipped;
                // A record is counted only when the move returned an Id. Skips that a move reports
                // are added even when it also moved files.
                if (outcome.Id != null) records++;
            }
            catch (UntouchablePathException) { skipped++; }
        }

        return new QuarantineSummary(moved, bytes, skipped, records);
    }
}
