/*
 * Reads a saved run's JSON header, checks the wager stored under the calsatroHoldTheLine key
 * against the current run and hash, and appends a wager to header JSON that lacks one. Read feeds
 * both Restore and Attach, and both return a fallback (null or the unchanged text) instead of
 * throwing.
 */
using System;

using Newtonsoft.Json;

namespace HoldTheLine;

internal static class Checkpoint {
    internal static Header Read(string json) {
        if (string.IsNullOrEmpty(json)) { return null; }

        try { return JsonConvert.DeserializeObject<Header>(json); }
        catch (JsonException) { return null; }
    }

    internal static Wager Restore(Header record, string run, string hash) {
        Wager wager = record?.calsatroHoldTheLine;
        // Any failed check rejects the whole wager, including one bad entry in Unclaimed.
        if (wager == null || string.IsNullOrEmpty(run) || record.runID != run ||
            record.hash != hash || wager.Run != run || wager.Day <= 0 ||
            !Enum.IsDefined(typeof(Decision), wager.State) ||
            !Enum.IsDefined(typeof(WagerKind), wager.Kind) || wager.Unclaimed == null ||
            !wager.Unclaimed.TrueForAll(p => p != null && p.Night > 0 &&
                                             RelicPrize.Valid(p.Choices)) ||
            (wager.Kind == WagerKind.Relic && !RelicPrize.Valid(wager.Choices))) {
            return null;
        }

        return wager;
    }

    internal static string Attach(string json, Wager wager) {
        if (wager == null) { return json; }

        Header header = Read(json);
        if (header == null || header.runID != wager.Run ||
            header.calsatroHoldTheLine != null) {
            return json;
        }

        // The text is inserted before the last closing brace with a leading comma. This needs the
        // JSON to end with its object's brace and that object to already hold a member; the
        // matched runID guarantees the member.
        int index = json.LastIndexOf('}');
        return json.Insert(index,
            ",\"calsatroHoldTheLine\":" + JsonConvert.SerializeObject(wager));
    }

#pragma warning disable CS0649
    internal sealed class Header {
        public string runID { get; set; }
        public string hash { get; set; }
        public Wager calsatroHoldTheLine { get; set; }
    }
#pragma warning restore CS0649
}
