using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using SealedGauntlet.Core;
using SealedGauntlet.Data;

namespace SealedGauntlet.UI
{
    public partial class Main : Control
    {
        private readonly List<BattleBeat> battleBeats = new();
        public Main() {}
        private static readonly Vector2 CombatImageSize = new Vector2(160, 116);
        /// <summary>
        /// Each entry pairs a shown label with a bundled file name.
        /// </summary>
        private static readonly (string Label, string File)[] LicenseFiles =
        {
            ("Godot license", "Godot-LICENSE.txt"),
            ("Godot third-party notices", "Godot-COPYRIGHT.txt"),
            (".NET license", "Dotnet-LICENSE.txt"),
            (".NET third-party notices", "Dotnet-ThirdPartyNotices.txt")
        };
        private readonly Color Bg = new Color("0e1d23"), Panel = new Color("172a30"), LineColor = new Color("30454a");
        private readonly Color TextColor = new Color("eee8d9"), Muted = new Color("a4b5af");
        private readonly Color Gold = new Color("dfbc7c"), Green = new Color("94c8ac");
        private string page = "Deck", filter = "All", query = "", sort = "School";
        /// <summary>
        /// Reads only the user arguments after the "--" separator on the command line, so the flag
        /// must come after "--" to switch smoke mode on.
        /// </summary>
        private readonly bool smoke = OS.GetCmdlineUserArgs().Contains("--sg-smoke");
        private string deckQuery = "";
        private string deckFilter = "All owned";
        private string selectedDeckCard = "jab";
        private GameSettings preferences = new GameSettings();
        /// <summary>
        /// Builds an icon plus value row inside context.row and records the description in the same
        /// call, so rows and descriptions stay in step by index.
        /// </summary>
        private void AddEffectLine(EffectKind kind, string value, string description, ref EffectLineContext context)
        {
            var line=Row(4); line.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new Vector2(22,22),SizeFlagsVertical=SizeFlags.ShrinkCenter});
            line.AddChild(Label(value,17,new Color("453b2d"))); context.row.AddChild(line); context.descriptions.Add(description);
        }
        /// <summary>
        /// Throws on the first failed check so the smoke run stops at once; the message is prefixed
        /// "Demo smoke: " to mark where it came from.
        /// </summary>
        internal static void SmokeCheck(bool ok, string message) { if(!ok) throw new Exception("Demo smoke: "+message); }
    }
}
