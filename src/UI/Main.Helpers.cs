/*
 * Builds effect plate rows and runs smoke checks: a line with an effect symbol and value label
 * joins the plate's row while its description is recorded alongside.
 */
using System;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI
{
    public partial class Main : Control
    {
        public Main() {}
        private void AddEffectLine(EffectKind kind, string value, string description, ref EffectPlateState context)
        {
            // The row and description are added in the same call, so the two lists grow together.
            var line=Row(4); line.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new Vector2(22,22),SizeFlagsVertical=SizeFlags.ShrinkCenter});
            line.AddChild(Label(value,17,new Color("453b2d"))); context.row.AddChild(line); context.descriptions.Add(description);
        }
        /// <summary>
        /// A false result throws with a "Demo smoke: " prefix; a true result does nothing.
        /// </summary>
        internal static void SmokeCheck(bool ok, string message) { if(!ok) throw new Exception("Demo smoke: "+message); }
    }
}
