using System.Linq;

namespace TheFifthBeacon
{
    /// <summary>
    /// TextReceiver for the label of one saved beacon. Reads the current stored
    /// label and writes edits back to the record.
    /// </summary>
    internal sealed class BeaconLabelReceiver : TextReceiver
    {
        private readonly string id;

        internal BeaconLabelReceiver(string beaconId)
        {
            id = beaconId;
        }

        public string GetText()
        {
            BeaconRecord record = Plugin.Instance.Local.FirstOrDefault(v => v.Id == id);
            // Built-in default names come back as an empty field, so the player edits from blank
            // rather than from the default text.
            if (record == null || record.Label == "The Fifth Beacon" || record.Label == "Harbour Beacon")
            {
                return "";
            }
            return record.Label;
        }

        public void SetText(string text)
        {
            Plugin plugin = Plugin.Instance;
            // Edits are dropped while the plugin is missing or inactive.
            if (!plugin || !plugin.Active)
            {
                return;
            }
            BeaconRecord record = plugin.Local.FirstOrDefault(v => v.Id == id);
            if (record == null)
            {
                return;
            }
            // The stored label is always the cleaned form of the text, never the raw input.
            record.Label = BeaconRules.CleanLabel(text);
            plugin.Changed();
        }
    }
}
