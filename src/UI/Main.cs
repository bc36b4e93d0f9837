using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using SealedGauntlet.Core;
using Core = SealedGauntlet.Core;
using static SealedGauntlet.Core.GameText;

namespace SealedGauntlet.UI;

public partial class Main : Control{
 string page="Deck",filter="All",query="",sort="School";
 sealed record BattleBeat(CombatCue Cue,RunState Before,RunState After);
 readonly List<BattleBeat> battleBeats=new();
 readonly List<CombatCue> cardCues=new();
 readonly List<CombatCueLayer> fadingBattleCues=new();
 sealed record FadingCard(Control Layer,HandFanCard Card){public double Elapsed{get;set;}}
 readonly List<FadingCard> fadingCards=new();
 readonly Godot.Color Bg=new("0e1d23"),Panel=new("172a30"),LineColor=new("30454a"),TextColor=new("eee8d9"),Muted=new("a4b5af"),Gold=new("dfbc7c"),Green=new("94c8ac");
 /// <summary>
 /// Godot only returns arguments given after "--".
 /// </summary>
 readonly bool smoke=OS.GetCmdlineUserArgs().Contains("--sg-smoke");
 string deckQuery="",deckFilter="All owned",selectedDeckCard="jab";
 GameSettings preferences=new();
 static readonly Vector2 CombatImageSize=new(160,116);
 static readonly (string Title,string File)[] LicenseFiles={
  ("Godot license","Godot-LICENSE.txt"),
  ("Godot third-party notices","Godot-COPYRIGHT.txt"),
  (".NET license","Dotnet-LICENSE.txt"),
  (".NET third-party notices","Dotnet-ThirdPartyNotices.txt")};
 void ShowCombatHealth(string name,int health,int maximum,ref CombatRefreshState scope){
  var b=CombatNode<HBoxContainer>(name);if(b==null)return;
  b.GetChildren(false).OfType<Label>().First().Text=$"{health}/{maximum} HP";
  // Throws unless the row holds exactly one bar.
  var bar=b.GetChildren(false).OfType<ProgressBar>().Single();
  bar.MaxValue=maximum;bar.Value=health;}
 void ShowCombatEffects(string name,(EffectKind Kind,int Value)[] values,ref CombatRefreshState scope){
  // Effect rows are rebuilt only when the refresh scope asks for effects.
  VBoxContainer holder=null;if(scope.effects)holder=CombatNode<VBoxContainer>(name);
  if(holder==null)return;
  var signature=string.Join(',',values.Select(v=>$"{v.Kind}:{v.Value}"));
  // Skip the rebuild when the effect list is unchanged. With an empty list the signature is empty,
  // so a holder that never had effects gets no row.
  if(holder.GetMeta("effect_signature",String.Empty).AsString()==signature)return;
  holder.SetMeta("effect_signature",signature);
  var stale=holder.GetChildren(false).OfType<Control>().FirstOrDefault(c=>c.Name=="CombatStatuses");
  // Detach before QueueFree, because freeing waits until the frame ends and the old row would
  // otherwise still show beside the new one.
  if(stale!=null){holder.RemoveChild(stale);stale.QueueFree();}
  var row=CombatStatuses(values);if(row!=null){row.Name="CombatStatuses";holder.AddChild(row);}}
 TooltipPanel CompactPlate(Control child,[Optional,DefaultParameterValue(0)]int width,ref EffectPlateState scope){
  var panel=ArenaPlate(child,width);
  var style=(StyleBoxFlat)panel.GetThemeStylebox("panel");
  style.ContentMarginTop=style.ContentMarginBottom=1;panel.CustomMinimumSize=new(width,26);return panel;}
 void AddEffect(EffectKind kind,string value,string description,ref EffectPlateState scope){
  var c=Row(4);
  c.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new(22,22),SizeFlagsVertical=SizeFlags.ShrinkCenter});
  c.AddChild(Label(value,17,new("453b2d")));
  scope.row.AddChild(c);scope.descriptions.Add(description);}
 internal static void Expect(bool ok,string message){if(!ok)throw new Exception("Demo smoke: "+message);}
 void PressButton(string name){
  // Matches by node name or button text, inside the overlay when one is open; throws unless
  // exactly one button matches.
  var c=Descendants(overlay??this).OfType<Button>().Single(b=>b.Name==name||b.Text==name);
  Expect(!c.Disabled,name+" enabled");c.EmitSignal(BaseButton.SignalName.Pressed);}
 void PlayCard(string id){
  // Throws if no enabled card in hand has this id.
  Descendants(this).OfType<HandFanCard>().First(c=>!c.Disabled&&c.HelpCard?.Id==id).EmitSignal(BaseButton.SignalName.Pressed);}
 sealed record PracticeReturn(
  Game Game,string Page,string DeckQuery,string DeckFilter,string Selection,
  string Query,string Filter,string Sort,bool OwnedOnly,bool InDeckOnly,int Target);
 ref struct CombatRefreshState{public bool effects;}
 ref struct EffectPlateState{public HBoxContainer row;public List<string> descriptions;}
 /// <summary>The open modal panel, or null.</summary>
 Control? overlay;
 /// <summary>The fight view while a run is on.</summary>
 Control? fight;
 T? CombatNode<T>(string name)where T:Node=>fight?.FindChild(name,true,false) as T;
 static IEnumerable<Node> Descendants(Node node)=>node.GetChildren().SelectMany(c=>Descendants(c).Prepend(c));
 static HBoxContainer Row(int separation){var r=new HBoxContainer();r.AddThemeConstantOverride("separation",separation);return r;}
 static Label Label(string text,int size,Godot.Color color){
  var l=new Label{Text=text,MouseFilter=MouseFilterEnum.Ignore};l.AddThemeFontSizeOverride("font_size",size);l.AddThemeColorOverride("font_color",color);return l;}
 /// <summary>A parchment plate with a style box of its own, so callers may reshape it.</summary>
 static TooltipPanel ArenaPlate(Control child,int width){
  var p=new TooltipPanel{CustomMinimumSize=new(width,0)};
  p.AddThemeStyleboxOverride("panel",new StyleBoxFlat{BgColor=new("efe3c6"),BorderColor=new("b89f6f"),BorderWidthLeft=1,BorderWidthTop=1,BorderWidthRight=1,BorderWidthBottom=1,
   CornerRadiusTopLeft=8,CornerRadiusTopRight=8,CornerRadiusBottomLeft=8,CornerRadiusBottomRight=8,ContentMarginLeft=8,ContentMarginRight=8,ContentMarginTop=4,ContentMarginBottom=4});
  p.AddChild(child);return p;}
 /// <summary>A row of symbol and value per status above zero; null when there is none.</summary>
 HBoxContainer? CombatStatuses((EffectKind Kind,int Value)[] values){
  var shown=values.Where(v=>v.Value>0).ToArray();if(shown.Length==0)return null;
  var r=Row(8);
  foreach(var (kind,value) in shown){var c=Row(2);c.TooltipText=$"{EffectSymbol.NameOf(kind)} {value}";
   c.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new(20,20)});c.AddChild(Label(value.ToString(),15,TextColor));r.AddChild(c);}
  return r;}
}
