using System.IO;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Registry.Domain;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;

namespace SteveTheTroll.Testing.TestHooks
{
    // <summary>
    // The troll world ledger through the game.
    // </summary>
    // <remarks>
    // stt.ledgerWrite registers the trolls itself before it writes, so
    // every verification calls it first and never registers by hand.
    // </remarks>
    internal static class LedgerTestHooks
    {
        // <summary>
        // Register the trolls, then write the ledger at once. Returns the
        // colleague count, -1 without ZNet.
        // </summary>
        [TestHook("stt.ledgerWrite")]
        static int Write()
        {
            // Called only for its effect, so the registry is filled before the ledger is written;
            // the result is not used.
            TrollRegistry.Trolls();
            return TrollLedger.WriteNow();
        }

        // <summary>
        // true when the ledger records the followed colleague as removed
        // (missing true) or present (missing false); false if the entry is
        // absent or records the other way.
        // </summary>
        [TestHook("stt.ledgerEntry")]
        static bool Entry(bool missing)
        {
            // The reason is not inspected here; only the entries decide the answer.
            string reason;
            foreach (var entry in TrollLedger.ReadFile(out reason))
            {
                // The first entry with the followed id decides; any later entry with the same id
                // is never looked at.
                if (entry.Id == TestHooks.FollowedId())
                {
                    return entry.Missing == missing;
                }
            }
            return false;
        }

        // <summary>
        // Run the reconciliation now, ignoring the world-wide once only
        // rule.
        // </summary>
        // <returns>
        // The number of colleagues found missing, -1 without ZNet.
        // </returns>
        [TestHook("stt.ledgerReconcile")]
        static int Reconcile()
        {
            return TrollLedger.Reconcile(force: true);
        }

        // <summary>
        // true when a forced Reconcile finds the followed colleague
        // missing.
        // </summary>
        [TestHook("stt.ledgerReconcileFindsFollowed")]
        static bool ReconcileFindsFollowed()
        {
            // The return value is dropped: only LastMissing is checked, and it has to be read
            // after this run.
            TrollLedger.Reconcile(force: true);
            foreach (var entry in TrollLedger.LastMissing)
            {
                if (entry.Id == TestHooks.FollowedId())
                {
                    return true;
                }
            }
            return false;
        }

        // <summary>
        // The folder the world's ledger is kept in.
        // </summary>
        [TestHook("stt.ledgerFolder")]
        static string Folder()
        {
            return TrollLedger.WorldFolder();
        }

        // <summary>
        // Rewrite the world's ledger as if another world had written it,
        // for the foreign install test: the recorded world uid is bumped
        // by one.
        // </summary>
        // <returns>
        // true when a file was rewritten.
        // </returns>
        [TestHook("stt.ledgerForeign")]
        static bool Foreign()
        {
            string path = TrollLedger.FilePath();
            if (!File.Exists(path))
            {
                return false;
            }
            string text = File.ReadAllText(path);
            string printer;
            long world;
            long revision;
            // Only the world uid is used; printer and revision are parsed and left unused.
            LedgerRules.Parse(text, out printer, out world, out revision);
            // Every occurrence of the exact text with one space after the colon is replaced, for
            // example world 41 becomes 42. Other spacing matches nothing.
            string stolen = text.Replace(
                "\"worldUid\": " + world,
                "\"worldUid\": " + (world + 1));
            File.WriteAllText(path, stolen);
            // The file is written back even when nothing matched, so true means the text changed,
            // not just that a file existed.
            return stolen != text;
        }
    }
}
