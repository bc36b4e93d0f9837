/*
 * Builds and drives the game's whole screen in Godot: a camp view with deck, collection and
 * training pages, and a fight view whose named nodes are found again and updated in place. Player
 * actions call Game methods, show the returned message, save when the answer is null, and rebuild
 * through Refresh. Played cards and ended turns turn their combat cues into CombatCueLayer
 * animations that _Process advances each frame. End-turn cues are replayed one beat at a time from
 * run snapshots before the full view is refreshed. A journey animation bridges encounters, and a
 * command-line smoke run presses the view's own buttons and quits with a pass or fail code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SealedGauntlet.Core;
using SealedGauntlet.Data;
using static SealedGauntlet.Core.GameText;

namespace SealedGauntlet.UI;

public partial class Main : Control{
 /// <summary>
 /// Camp view state: page picks which page Camp builds, and query, filter and sort shape the
 /// Collection page; each change triggers a full Refresh.
 /// </summary>
 string page="Deck",filter="All",query="",sort="School";
 /// <summary>
 /// One end-turn cue with copies of the run taken just before and just after the game reported it,
 /// so the view can show each step's state in turn.
 /// </summary>
 sealed record BattleBeat(CombatCue Cue,RunState Before,RunState After);
 /// <summary>
 /// Beats still to play after EndTurn; while non-empty, _Process steps through them by beatIndex.
 /// </summary>
 readonly List<BattleBeat> battleBeats=new();
 /// <summary>
 /// Cues reported by the last game.Play call; cleared before each play and copied into that play's
 /// layer.
 /// </summary>
 readonly List<CombatCue> cardCues=new();
 /// <summary>
 /// Every cue layer now playing, from cards and from end-turn beats; _Process advances and removes
 /// them, and ShowActorMotion reads them.
 /// </summary>
 readonly List<CombatCueLayer> fadingBattleCues=new();
 /// <summary>
 /// A played card moved out of the hand onto Layer, with the seconds it has spent fading.
 /// </summary>
 sealed record FadingCard(Control Layer,HandFanCard Card){public double Elapsed{get;set;}}
 readonly List<FadingCard> fadingCards=new();
 readonly Godot.Color Bg=new("0e1d23"),Panel=new("172a30"),LineColor=new("30454a"),TextColor=new("eee8d9"),Muted=new("a4b5af"),Gold=new("dfbc7c"),Green=new("94c8ac");
 /// <summary>
 /// Set when the user arguments passed to Godot include "--sg-smoke"; this swaps in a fresh
 /// profile, turns saving off and schedules SmokeRun.
 /// </summary>
 readonly bool smoke=OS.GetCmdlineUserArgs().Contains("--sg-smoke");
 /// <summary>
 /// Deck page state; selectedDeckCard is the card shown large with the add, remove and empower
 /// buttons.
 /// </summary>
 string deckQuery="",deckFilter="All owned",selectedDeckCard="jab";
 GameSettings preferences=new();
 static readonly Vector2 CombatImageSize=new(160,116);
 /// <summary>
 /// Display titles paired with license text file names.
 /// </summary>
 static readonly (string Title,string File)[] LicenseFiles={
  ("Godot license","Godot-LICENSE.txt"),
  ("Godot third-party notices","Godot-COPYRIGHT.txt"),
  (".NET license","Dotnet-LICENSE.txt"),
  (".NET third-party notices","Dotnet-ThirdPartyNotices.txt")};
 /// <summary>
 /// Writes "health/maximum HP" into the first label of the named health row and sets its single
 /// progress bar; returns quietly when the row isn't found. Single throws unless the row holds
 /// exactly one ProgressBar, as Actor builds it.
 /// </summary>
 void ShowCombatHealth(string name,int health,int maximum,ref CombatRefreshState scope){
  var b=CombatNode<HBoxContainer>(name);if(b==null)return;
  b.GetChildren(false).OfType<Label>().First().Text=$"{health}/{maximum} HP";
  var bar=b.GetChildren(false).OfType<ProgressBar>().Single();
  bar.MaxValue=maximum;bar.Value=health;}
 /// <summary>
 /// Rebuilds a status row only when scope.effects is set, so beat playback, which passes a default
 /// scope, updates health but leaves statuses for the final RefreshFight.
 /// </summary>
 void ShowCombatEffects(string name,(EffectKind Kind,int Value)[] values,ref CombatRefreshState scope){
  VBoxContainer holder=null;if(scope.effects)holder=CombatNode<VBoxContainer>(name);
  if(holder==null)return;
  // A text key of every kind and value, for example "Block:5,Strength:0,Thorns:0,Poison:0"; the
  // row is rebuilt only when this key differs from the one stored on the holder.
  var signature=string.Join(',',values.Select(v=>$"{v.Kind}:{v.Value}"));
  if(holder.GetMeta("effect_signature",String.Empty).AsString()==signature)return;
  holder.SetMeta("effect_signature",signature);
  var stale=holder.GetChildren(false).OfType<Control>().FirstOrDefault(c=>c.Name=="CombatStatuses");
  // The old row is removed at once and freed later, so the new row is the only child named
  // CombatStatuses.
  if(stale!=null){holder.RemoveChild(stale);stale.QueueFree();}
  var row=CombatStatuses(values);if(row!=null){row.Name="CombatStatuses";holder.AddChild(row);}}
 /// <summary>
 /// Wraps the child in a parchment plate, then trims its top and bottom margins to 1 and its height
 /// to at least 26. Editing the style box here touches only this plate because ArenaPlate gives
 /// each plate its own box.
 /// </summary>
 TooltipPanel CompactPlate(Control child,int width,ref EffectPlateState scope){
  var panel=ArenaPlate(child,width);
  var style=(StyleBoxFlat)panel.GetThemeStylebox("panel");
  style.ContentMarginTop=style.ContentMarginBottom=1;panel.CustomMinimumSize=new(width,26);return panel;}
 /// <summary>
 /// Adds one symbol and value pair to the plate row and its sentence to the list IntentPlate joins
 /// into the tooltip.
 /// </summary>
 void AddEffect(EffectKind kind,string value,string description,ref EffectPlateState scope){
  var c=Row(4);
  c.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new(22,22),SizeFlagsVertical=SizeFlags.ShrinkCenter});
  c.AddChild(Label(value,17,new("453b2d")));
  scope.row.AddChild(c);scope.descriptions.Add(description);}
 /// <summary>
 /// Throws with a "Demo smoke: " prefix; SmokeRun catches it, prints the message and quits with
 /// code 1.
 /// </summary>
 internal static void Expect(bool ok,string message){if(!ok)throw new Exception("Demo smoke: "+message);}
 /// <summary>
 /// Looks inside the open overlay if there is one, otherwise the whole view, and matches by node
 /// name or caption. Single throws when no button or more than one matches. Emitting Pressed runs
 /// the same handlers as a click.
 /// </summary>
 void PressButton(string name){
  var c=Descendants(overlay??this).OfType<Button>().Single(b=>b.Name==name||b.Text==name);
  Expect(!c.Disabled,name+" enabled");c.EmitSignal(BaseButton.SignalName.Pressed);}
 /// <summary>
 /// Presses the first enabled hand card with this id; First throws when there is none.
 /// </summary>
 void PlayCard(string id){
  Descendants(this).OfType<HandFanCard>().First(c=>!c.Disabled&&c.HelpCard?.Id==id).EmitSignal(BaseButton.SignalName.Pressed);}
 /// <summary>
 /// Bundles a Game with the camp's page, deck and collection filters, selection and fight target.
 /// </summary>
 sealed record PracticeReturn(
  Game Game,string Page,string DeckQuery,string DeckFilter,string Selection,
  string Query,string Filter,string Sort,bool OwnedOnly,bool InDeckOnly,int Target);
 /// <summary>
 /// Passed to the refresh helpers; effects decides whether status rows are rebuilt.
 /// </summary>
 ref struct CombatRefreshState{public bool effects;}
 /// <summary>
 /// Collects an intent plate's row and the tooltip sentences that go with it.
 /// </summary>
 ref struct EffectPlateState{public HBoxContainer row;public List<string> descriptions;}
 /// <summary>The open modal panel, or null.</summary>
 Control? overlay;
 /// <summary>The fight view while a run is on.</summary>
 Control? fight;
 /// <summary>
 /// Searches the fight view's whole subtree by name. owned is false because nodes made in code have
 /// no owner and would otherwise be skipped. Null when there is no fight view, no match or a node
 /// of another type.
 /// </summary>
 T? CombatNode<T>(string name)where T:Node=>fight?.FindChild(name,true,false) as T;
 /// <summary>
 /// Depth-first, lazy: each child comes before its own descendants.
 /// </summary>
 static IEnumerable<Node> Descendants(Node node)=>node.GetChildren().SelectMany(c=>Descendants(c).Prepend(c));
 static HBoxContainer Row(int separation){var r=new HBoxContainer();r.AddThemeConstantOverride("separation",separation);return r;}
 /// <summary>
 /// Labels ignore the mouse so presses on a card face reach the button underneath.
 /// </summary>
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
  // Statuses at zero or below are dropped; for [(Block,5),(Poison,0)] the row holds one pair,
  // tooltip "name 5".
  var shown=values.Where(v=>v.Value>0).ToArray();if(shown.Length==0)return null;
  var r=Row(8);
  foreach(var (kind,value) in shown){var c=Row(2);c.TooltipText=$"{EffectSymbol.NameOf(kind)} {value}";
   c.AddChild(new EffectSymbol{Kind=kind,CustomMinimumSize=new(20,20)});c.AddChild(Label(value.ToString(),15,TextColor));r.AddChild(c);}
  return r;}
 Game game=null!;ProfileStore store=null!;
 /// <summary>False for the smoke run, and while a save this demo can't hold is kept as it is.</summary>
 bool saving=true,inFight;
 string message="";
 /// <summary>
 /// content holds the current view; cueRoot sits above it so fading cards and cue layers draw over
 /// the fight.
 /// </summary>
 Control content=null!,cueRoot=null!;
 static readonly Vector2 SmallCard=new(150,196),LargeCard=new(210,270);
 public override void _Ready(){
  // Settings are read before the profile, and reduced motion is pushed to the fan and
  // illustrations before any of them is built.
  store=new(ProjectSettings.GlobalizePath("user://profile.json"));
  preferences=store.LoadSettings();HandFan.ReducedMotion=Illustration.ReducedMotion=preferences.ReducedMotion;
  try{game=new(smoke?new Profile():store.Load());}
  catch(InvalidDataException e){message=e.Message;saving=false;game=new(new Profile());}
  // inFight follows the saved profile, so a run in progress opens straight in the fight view.
  saving&=!smoke;inFight=game.Profile.InRun;
  Theme=new Theme();GameTooltip.ApplyTheme(Theme);
  // Children draw in order: background, page content, cue layer, tooltips; overlays added later
  // draw above all of them.
  AddChild(new ColorRect{Color=Bg,MouseFilter=MouseFilterEnum.Ignore}.Full());
  AddChild(content=new Control{MouseFilter=MouseFilterEnum.Ignore}.Full());
  AddChild(cueRoot=new Control{MouseFilter=MouseFilterEnum.Ignore}.Full());
  AddChild(new GameTooltipLayer());
  Refresh();
  // Deferred so the smoke run starts after this ready pass, once the first view exists.
  if(smoke)Callable.From(SmokeRun).CallDeferred();}
 /// <summary>Shows a command's message, saves when it answered null, and shows the result.</summary>
 void Do(string? result){message=result??"";if(result==null)Save();Refresh();}
 /// <summary>
 /// A no-op while saving is off.
 /// </summary>
 void Save(){if(saving)store.Save(game.Profile);}
 /// <summary>
 /// Any overlay closes first. The camp is rebuilt every time; the fight view is built once per
 /// encounter and then updated in place by RefreshFight. Leaving fight null in camp makes the next
 /// fight build a fresh view with its own enemies.
 /// </summary>
 void Refresh(){
  CloseOverlay();
  if(!inFight){fight=null;Clear(content);content.AddChild(Camp());return;}
  if(fight==null){Clear(content);content.AddChild(fight=Fight());}
  RefreshFight();}
 /// <summary>
 /// Children are removed at once, not only queued, so name lookups never find nodes from the old
 /// view.
 /// </summary>
 static void Clear(Node node){foreach(var c in node.GetChildren()){node.RemoveChild(c);c.QueueFree();}}
 static T Named<T>(T node,string name)where T:Node{node.Name=name;return node;}
 static Button Button(string text,Action pressed,bool disabled=false){var b=new Button{Text=text,Disabled=disabled};b.Pressed+=pressed;return b;}
 static VBoxContainer Column(int separation){var c=new VBoxContainer();c.AddThemeConstantOverride("separation",separation);return c;}
 LineEdit Search(string text,Action<string> set){
  // Applies the text only on Enter, then rebuilds the page.
  var e=new LineEdit{Text=text,PlaceholderText="Search, then Enter",CustomMinimumSize=new(220,0)};e.TextSubmitted+=t=>{set(t);Refresh();};return e;}
 OptionButton Choice(string[] items,string current,Action<string> set){
  // Selected is the index of the current value, or -1 when it isn't among the items.
  var o=new OptionButton();foreach(var i in items)o.AddItem(i);o.Selected=Array.IndexOf(items,current);o.ItemSelected+=i=>{set(items[i]);Refresh();};return o;}
 /// <summary>
 /// Empty text matches every card; otherwise a case-insensitive substring of the card's name, so
 /// "ja" matches "Jab".
 /// </summary>
 static bool Matches(string id,string text)=>text.Length==0||Catalog.ById[id].Name.Contains(text,StringComparison.OrdinalIgnoreCase);
 /// <summary>A card face (name, art, cost, text) on a button whose styled tooltip explains the card.</summary>
 T CardButton<T>(string id,int level,Vector2 size)where T:TooltipButton,new(){
  var card=Catalog.ById[id];var b=new T{HelpCard=card,HelpLevel=level,CustomMinimumSize=size,Size=size};
  var face=Column(4).Full(8);face.MouseFilter=MouseFilterEnum.Ignore;b.AddChild(face);
  face.AddChild(Label(card.Name+(level>0?$" +{level}":""),16,TextColor));
  face.AddChild(new Illustration{Kind="card",CardId=id,School=card.School,CustomMinimumSize=new(0,size.Y*.38f)});
  face.AddChild(Label($"{card.Energy} energy · {card.School}",12,Illustration.SchoolColors[(int)card.School]));
  var text=Label(card.Describe(level),12,Muted);text.AutowrapMode=TextServer.AutowrapMode.WordSmart;text.CustomMinimumSize=new(size.X-16,0);face.AddChild(text);
  return b;}
 /// <summary>
 /// Rebuilt on every Refresh: the header with acorns and records, the last message, page buttons
 /// with the current page disabled, run controls and the chosen page.
 /// </summary>
 Control Camp(){
  var p=game.Profile;var root=new Control().Full();
  root.AddChild(new Illustration{Kind="camp"}.Full());
  var v=Column(10).Full(24);root.AddChild(v);
  var header=Row(18);v.AddChild(header);
  header.AddChild(new TextureRect{Texture=SoftClayArt.Get(SoftClayArt.CurrencyPath),CustomMinimumSize=new(28,28),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered});
  header.AddChild(Label(AcornText(p.Acorns),22,Gold));
  header.AddChild(Label($"Best encounter {p.BestFloor}   Victories {p.Victories}   Runs {p.Runs}",18,TextColor));
  v.AddChild(Label(message,16,Green));
  var actions=Row(10);v.AddChild(actions);
  // Each iteration captures its own name, so each button opens its own page.
  foreach(var name in new[]{"Deck","Collection","Training"})actions.AddChild(Button(name,()=>{page=name;Refresh();},page==name));
  var skip=new CheckButton{Text="Boss Skip",ButtonPressed=p.BossSkipEnabled};skip.Toggled+=on=>Do(game.SetBossSkip(on));actions.AddChild(skip);
  // inFight turns on only when StartRun returns null; Do then saves and Refresh builds the fight
  // view.
  actions.AddChild(Button("Start run",()=>{var result=game.StartRun();inFight=result==null;Do(result);}));
  // A run that ended its encounter in victory can be resumed from camp.
  if(game.Run is{Phase:RunPhase.Victory})actions.AddChild(Button("Continue run",ContinueRun));
  var scroll=new ScrollContainer{SizeFlagsVertical=SizeFlags.ExpandFill};v.AddChild(scroll);
  scroll.AddChild(page switch{"Collection"=>CollectionPage(),"Training"=>TrainingPage(),_=>DeckPage()});
  return root;}
 Control DeckPage(){
  var p=game.Profile;var v=Column(10);var tools=Row(10);v.AddChild(tools);
  tools.AddChild(Search(deckQuery,t=>deckQuery=t));
  tools.AddChild(Choice(["All owned","In deck"],deckFilter,f=>deckFilter=f));
  tools.AddChild(Label($"Deck {p.Deck.Count}/{game.Capacity}",18,Gold));
  var body=Row(24);v.AddChild(body);
  var grid=new GridContainer{Columns=5};body.AddChild(grid);
  // Lists cards owned at least once, matching the search, and under "In deck" only those in the
  // deck; a card owned 0 times never shows.
  foreach(var id in p.Owned.Where(o=>o.Value>0).Select(o=>o.Key).Where(id=>Matches(id,deckQuery)&&(deckFilter=="All owned"||p.Deck.Contains(id)))){
   var cell=Column(2);var b=CardButton<TooltipButton>(id,p.CardLevel(id),SmallCard);b.Pressed+=()=>{selectedDeckCard=id;Refresh();};
   // Under each card, for example "2 owned · 1 in deck".
   cell.AddChild(b);cell.AddChild(Label($"{p.Owned[id]} owned · {p.Deck.Count(x=>x==id)} in deck",13,Muted));grid.AddChild(cell);}
  var selected=Column(8);body.AddChild(selected);var sel=selectedDeckCard;
  // The selected card is shown large with its three actions; each returns a message through Do
  // when Game refuses it.
  selected.AddChild(CardButton<TooltipButton>(sel,p.CardLevel(sel),LargeCard));
  selected.AddChild(Button("Add to deck",()=>Do(game.AddToDeck(sel))));
  selected.AddChild(Button("Remove from deck",()=>Do(game.RemoveFromDeck(sel))));
  selected.AddChild(Button($"Empower · {AcornText(game.UpgradeCost(sel))}",()=>Do(game.UpgradeCard(sel))));
  return v;}
 Control CollectionPage(){
  var v=Column(10);var tools=Row(10);v.AddChild(tools);
  tools.AddChild(Search(query,t=>query=t));
  tools.AddChild(Choice(["All",..Enum.GetNames<School>()],filter,f=>filter=f));
  tools.AddChild(Choice(["School","Price"],sort,s=>sort=s));
  // The school hint appears only when the filter names a School, not for "All".
  if(Enum.TryParse<School>(filter,out var school))tools.AddChild(Label(Catalog.SchoolHint(school),16,Muted));
  var grid=new GridContainer{Columns=6};v.AddChild(grid);
  var cards=Catalog.Cards.Where(c=>Matches(c.Id,query)&&(filter=="All"||c.School.ToString()==filter));
  // Price sorts by the current copy cost, School by enum order; OrderBy is stable, so ties keep
  // catalog order.
  foreach(var c in sort=="Price"?cards.OrderBy(c=>game.CopyCost(c.Id)):cards.OrderBy(c=>c.School)){
   var cell=Column(4);cell.AddChild(CardButton<TooltipButton>(c.Id,game.Profile.CardLevel(c.Id),SmallCard));
   cell.AddChild(Button($"Buy · {AcornText(game.CopyCost(c.Id))}",()=>Do(game.BuyCard(c.Id))));grid.AddChild(cell);}
  return v;}
 Control TrainingPage(){
  // Four columns: every upgrade adds exactly four children, so each fills one grid row.
  var grid=new GridContainer{Columns=4};grid.AddThemeConstantOverride("h_separation",18);
  foreach(var o in Game.Upgrades){
   grid.AddChild(Label(o.Name,18,TextColor));grid.AddChild(Label(o.Description,15,Muted));
   grid.AddChild(Label(RankText(game.Profile.Rank(o.Id),Edition.TrainingLimit(o)),15,Gold));
   grid.AddChild(Button($"Train · {AcornText(game.TrainingCost(o))}",()=>Do(game.Train(o.Id))));}
  return grid;}
 /// <summary>
 /// The shade covers the whole view and is added last, so it draws above everything else.
 /// </summary>
 void OpenOverlay(Control body){
  CloseOverlay();var shade=new ColorRect{Color=new(0,0,0,.55f)}.Full();var center=new CenterContainer().Full();shade.AddChild(center);
  var panel=new PanelContainer();panel.AddThemeStyleboxOverride("panel",new StyleBoxFlat{BgColor=Panel,BorderColor=LineColor,BorderWidthLeft=1,BorderWidthTop=1,BorderWidthRight=1,BorderWidthBottom=1,
   CornerRadiusTopLeft=10,CornerRadiusTopRight=10,CornerRadiusBottomLeft=10,CornerRadiusBottomRight=10,ContentMarginLeft=24,ContentMarginRight=24,ContentMarginTop=20,ContentMarginBottom=20});
  panel.AddChild(body);center.AddChild(panel);AddChild(overlay=shade);}
 void CloseOverlay(){if(overlay==null)return;RemoveChild(overlay);overlay.QueueFree();overlay=null;}
 /// <summary>
 /// Index of the enemy cards aim at; RefreshFight moves it to a living enemy when needed.
 /// </summary>
 int target;
 /// <summary>
 /// Beat playback: the current beat, seconds into it, and whether its after-state has been shown
 /// yet.
 /// </summary>
 int beatIndex;double beatTime;bool beatShown;
 ForestJourney? journey;double journeyTime;
 /// <summary>
 /// Length of the walk between encounters and of a played card's fade, in seconds.
 /// </summary>
 const double JourneySeconds=2.4,FadeSeconds=.45;
 /// <summary>The arena, the actors' row, the hand and the fight's controls, filled by RefreshFight.</summary>
 Control Fight(){
  var run=game.Run!;var root=new Control().Full();
  var arena=new Illustration{Kind="arena",ForestFloor=run.Floor}.Full();root.AddChild(arena);
  var v=Column(10).Full(16);root.AddChild(v);
  var top=Row(14);v.AddChild(top);
  top.AddChild(Named(Label("",18,TextColor),"Status"));
  top.AddChild(new CardPileIcon{CustomMinimumSize=new(36,40)});top.AddChild(Named(Label("",16,TextColor),"DrawCount"));
  top.AddChild(new CardPileIcon{Discard=true,CustomMinimumSize=new(36,40)});top.AddChild(Named(Label("",16,TextColor),"DiscardCount"));
  top.AddChild(Named(Button("End turn",EndTurn),"EndTurn"));
  // Beats are stopped first so no queued cue plays over the result; Do(null) saves, and
  // RefreshFight then shows the result overlay because the run has left combat.
  top.AddChild(Named(Button("Abandon",()=>{StopBeats();game.Abandon();Do(null);}),"Abandon"));
  var actors=Row(40);actors.SizeFlagsVertical=SizeFlags.ExpandFill;actors.Alignment=BoxContainer.AlignmentMode.Center;v.AddChild(actors);
  arena.GroundAnchor=actors;
  actors.AddChild(Actor(new Illustration{Kind="hero"},"Hero","You"));
  for(var i=0;i<run.Enemies.Count;i++){
   // A copy of i, since the for variable is shared by every closure made in the loop.
   var index=i;var e=run.Enemies[i];
   var art=new Illustration{Kind="enemy",Species=e.Species,FitVisibleBounds=true};var column=Actor(art,"Enemy"+i,e.Name);
   column.MouseFilter=MouseFilterEnum.Stop;
   column.MouseEntered+=()=>{art.Hovered=true;art.QueueRedraw();};column.MouseExited+=()=>{art.Hovered=false;art.QueueRedraw();};
   // A left click on a living enemy makes it the target and refreshes, which also recomputes hand
   // previews against it.
   column.GuiInput+=input=>{if(input is InputEventMouseButton{Pressed:true,ButtonIndex:MouseButton.Left}&&game.Run!.Enemies[index].Alive){target=index;RefreshFight();}};
   actors.AddChild(column);}
  v.AddChild(Named(Label("",14,Muted),"Log"));
  v.AddChild(new HandFan());
  v.AddChild(Named(Label("",16,Green),"Message"));
  return root;}
 /// <summary>An actor's column: its intent (enemies), name, portrait, health row and status holder.</summary>
 VBoxContainer Actor(Illustration art,string key,string title){
  var column=Column(4);column.SizeFlagsVertical=SizeFlags.ShrinkEnd;
  if(key!="Hero")column.AddChild(Named(new VBoxContainer(),key+"Intent"));
  column.AddChild(Label(title,15,TextColor));
  art.CustomMinimumSize=CombatImageSize;column.AddChild(Named(art,key=="Hero"?"Hero":"EnemyPortrait_"+key[5..]));
  // The health row holds one label and one bar, in the shape ShowCombatHealth reads.
  var health=Named(Row(6),key+"Health");health.AddChild(Label("",14,TextColor));
  health.AddChild(new ProgressBar{ShowPercentage=false,CustomMinimumSize=new(110,10),SizeFlagsVertical=SizeFlags.ShrinkCenter});
  column.AddChild(health);column.AddChild(Named(new VBoxContainer(),key+"Effects"));
  return column;}
 void ShowCombatState(RunState run,ref CombatRefreshState scope){
  // Enemy power is shown with the Strength symbol.
  ShowCombatHealth("HeroHealth",run.Health,run.Stats.MaxHealth,ref scope);
  ShowCombatEffects("HeroEffects",[(EffectKind.Block,run.Block),(EffectKind.Strength,run.Strength),(EffectKind.Thorns,run.Thorns),(EffectKind.Poison,run.PlayerPoison)],ref scope);
  for(var i=0;i<run.Enemies.Count;i++){var e=run.Enemies[i];
   ShowCombatHealth($"Enemy{i}Health",e.Health,e.MaxHealth,ref scope);
   ShowCombatEffects($"Enemy{i}Effects",[(EffectKind.Block,e.Block),(EffectKind.Poison,e.Poison),(EffectKind.Burn,e.Burn),(EffectKind.Weak,e.Weak),(EffectKind.Vulnerable,e.Vulnerable),(EffectKind.Strength,e.Power)],ref scope);}}
 /// <summary>
 /// Portraits in enemy order, so a cue's EnemyIndex indexes this array.
 /// </summary>
 Illustration[] Actors()=>Enumerable.Range(0,game.Run!.Enemies.Count).Select(i=>CombatNode<Illustration>("EnemyPortrait_"+i)!).ToArray();
 void RefreshFight(){
  var run=game.Run!;var scope=new CombatRefreshState{effects=true};
  // Moves a stale or dead target to the first living enemy; with none alive FindIndex gives -1 and
  // Math.Max makes it 0. With enemies [dead, alive, alive] and target 0, target becomes 1.
  if(target>=run.Enemies.Count||!run.Enemies[target].Alive)target=Math.Max(0,run.Enemies.FindIndex(e=>e.Alive));
  ShowCombatState(run,ref scope);
  CombatNode<Label>("Status")!.Text=$"Encounter {run.Floor} · {ForestJourney.DepthName(run.Floor)} · Turn {run.Turn} · Energy {run.Energy}/{run.Stats.Energy}";
  CombatNode<Label>("DrawCount")!.Text=run.DrawPile.Count.ToString();CombatNode<Label>("DiscardCount")!.Text=run.Discard.Count.ToString();
  CombatNode<Label>("Log")!.Text=string.Join("\n",run.Log.TakeLast(3));CombatNode<Label>("Message")!.Text=message;
  // Both buttons work only while the run is in combat.
  CombatNode<Button>("EndTurn")!.Disabled=CombatNode<Button>("Abandon")!.Disabled=run.Phase!=RunPhase.Combat;
  for(var i=0;i<run.Enemies.Count;i++){
   var e=run.Enemies[i];var art=CombatNode<Illustration>("EnemyPortrait_"+i)!;art.Selected=i==target;art.Fallen=!e.Alive;art.QueueRedraw();
   // Intent plates are rebuilt every refresh and shown only for living enemies during combat.
   var holder=CombatNode<VBoxContainer>($"Enemy{i}Intent")!;Clear(holder);if(e.Alive&&run.Phase==RunPhase.Combat)holder.AddChild(IntentPlate(e));}
  ShowActorMotion();
  // The hand is rebuilt from scratch, and the lock EndTurn set for beat playback is released here.
  var fan=CombatNode<HandFan>("HandFan")!;fan.PresentationLocked=false;fan.ClearCards();
  for(var i=0;i<run.Hand.Count;i++){
   var index=i;var card=Catalog.ById[run.Hand[i]];
   // The tooltip preview depends on the current target, so it is recomputed on every refresh.
   var c=CardButton<HandFanCard>(card.Id,run.Level(card.Id),HandFan.CardSize);c.HelpPreview=game.PreviewCard(i,target)!;
   // A card costing 2 with 1 energy left is disabled, as is every card once combat is over.
   c.Disabled=card.Energy>run.Energy||run.Phase!=RunPhase.Combat;c.Pressed+=()=>PlayHandCard(index,c);fan.AddCard(c);}
  if(run.Phase!=RunPhase.Combat)ShowResult();}
 TooltipPanel IntentPlate(Enemy e){
  // The tooltip starts with the intent's summary text; each positive part then adds a symbol and a
  // sentence.
  var intent=game.GetIntent(e);var scope=new EffectPlateState{row=Row(6),descriptions=[IntentText(intent)]};
  // Damage 6 over 3 hits shows "6×3" and reads "Attacks for 6, 3 times."
  if(intent.Damage>0)AddEffect(EffectKind.Damage,intent.Hits>1?$"{intent.Damage}×{intent.Hits}":$"{intent.Damage}",$"Attacks for {intent.Damage}"+(intent.Hits>1?$", {intent.Hits} times.":"."),ref scope);
  if(intent.Block>0)AddEffect(EffectKind.Block,$"{intent.Block}",$"Gains {intent.Block} block.",ref scope);
  if(intent.Power>0)AddEffect(EffectKind.Strength,$"+{intent.Power}",$"Gains {intent.Power} power: its attacks grow for the rest of the fight.",ref scope);
  if(intent.Poison>0)AddEffect(EffectKind.Poison,$"{intent.Poison}",$"Poisons you for {intent.Poison}.",ref scope);
  var plate=CompactPlate(scope.row,0,ref scope);plate.TooltipText=string.Join("\n",scope.descriptions);return plate;}
 void PlayHandCard(int index,HandFanCard c){
  // The card is read before Play, while the hand still holds it at this index.
  var card=Catalog.ById[game.Run!.Hand[index]];cardCues.Clear();
  var result=game.Play(index,target,cardCues.Add);message=result??"";
  // A refused play only shows its message; nothing is saved or animated.
  if(result!=null){CombatNode<Label>("Message")!.Text=message;return;}
  Save();
  var fan=CombatNode<HandFan>("HandFan")!;var origin=c.GetGlobalRect().GetCenter()-cueRoot.GlobalPosition;var offset=fan.GlobalPosition-cueRoot.GlobalPosition;
  // The card leaves the fan, stops taking input and moves under cueRoot; adding the fan's offset
  // carries its fan-relative position into cueRoot's space so it fades where it was.
  fan.DetachCard(c);c.Disabled=true;c.MouseFilter=MouseFilterEnum.Ignore;cueRoot.AddChild(c);c.Position+=offset;fadingCards.Add(new(cueRoot,c));
  // The cues are copied, because cardCues is cleared on the next play.
  var layer=new CombatCueLayer{CardCues=[..cardCues],CardOrigin=origin,Hero=CombatNode<Illustration>("Hero")!,Actors=Actors(),School=card.School}.Full();
  cueRoot.AddChild(layer);fadingBattleCues.Add(layer);
  RefreshFight();}
 /// <summary>Ends the turn, then plays its cues one beat at a time before the refreshed view.</summary>
 void EndTurn(){
  // The game advances the whole turn now; each reported cue snapshots the run, so two cues give
  // beats (cue1, s0, s1) and (cue2, s1, s2).
  var before=game.Run!.CopyForPreview();battleBeats.Clear();
  var result=game.EndTurn(cue=>{var after=game.Run!.CopyForPreview();battleBeats.Add(new(cue,before,after));before=after;});
  message=result??"";if(result==null)Save();
  // A refused end turn, or one without cues, refreshes at once with no playback.
  if(result!=null||battleBeats.Count==0){RefreshFight();return;}
  beatIndex=0;
  var fan=CombatNode<HandFan>("HandFan")!;fan.PresentationLocked=true;
  // Each card keeps its own disabled state in the lock, then is disabled until the beats end.
  foreach(var c in fan.Cards){c.SetPresentationLock(true,c.Disabled);c.Disabled=true;}
  CombatNode<Button>("EndTurn")!.Disabled=true;
  StartBeat();}
 void StartBeat(){
  // Each beat starts at zero seconds with its after-state not yet shown.
  var cue=battleBeats[beatIndex].Cue;beatTime=0;beatShown=false;
  var layer=new CombatCueLayer{Cue=cue,Effect=cue.Effect,EffectAmount=cue.Amount,Hero=CombatNode<Illustration>("Hero")!,Actors=Actors()}.Full();
  cueRoot.AddChild(layer);fadingBattleCues.Add(layer);}
 /// <summary>
 /// Each actor's hit flash and step from the cue layers that play, and 0 without them. A hurt actor
 /// flashes at the impact and fades by the layer's end; an attacker steps toward the hero until the
 /// impact and back after it.
 /// </summary>
 void ShowActorMotion(){
  var hero=CombatNode<Illustration>("Hero");if(hero==null)return;
  var enemies=Actors();Illustration? Enemy(int i)=>i>=0&&i<enemies.Length?enemies[i]:null;
  // All actors reset first, so any actor without a playing layer returns to rest.
  foreach(var a in enemies.Append(hero)){a.HitFlash=a.ActionOffset=0;a.QueueRedraw();}
  const float impact=CombatCueLayer.ImpactProgress;
  foreach(var layer in fadingBattleCues){
   // after is 0 before the impact, 1 at it, and falls linearly to 0 when the layer ends.
   var p=layer.Progress;var after=p<impact?0:1-(p-impact)/(1-impact);var cue=layer.Cue;
   // For card layers, each cue's Targets, or one impact built from the cue itself when Targets is
   // null, keeping hits that dealt damage. End-turn layers hurt the hero on enemy attacks, player
   // poison and fatigue, and the named enemy on damage over time.
   var hurt=layer.CardCues!=null?layer.CardCues.SelectMany(c=>c.Targets??[new CombatImpact(c.EnemyIndex,c.Damage,c.Blocked)]).Where(t=>t.Damage>0).Select(t=>Enemy(t.EnemyIndex))
    :[cue.Kind is CombatCueKind.EnemyAttack or CombatCueKind.PlayerPoison or CombatCueKind.Fatigue?hero:cue.Kind==CombatCueKind.EnemyDamageOverTime?Enemy(cue.EnemyIndex):null];
   // With overlapping layers an actor keeps its strongest flash.
   foreach(var a in hurt.OfType<Illustration>())a.HitFlash=Math.Max(a.HitFlash,after);
   // The attacker shifts up to 36 pixels, rising to the impact and falling back with after;
   // skipped under reduced motion.
   if(layer.CardCues==null&&cue.Kind==CombatCueKind.EnemyAttack&&!Illustration.ReducedMotion&&Enemy(cue.EnemyIndex) is{} attacker)attacker.ActionOffset=-36*(p<impact?p/impact:after);}}
 /// <summary>
 /// Drops queued beats and every playing layer, card layers included.
 /// </summary>
 void StopBeats(){battleBeats.Clear();foreach(var layer in fadingBattleCues){cueRoot.RemoveChild(layer);layer.QueueFree();}fadingBattleCues.Clear();}
 public override void _Process(double delta){
  // Read before layers are removed, so the frame that ends the last layer still runs
  // ShowActorMotion and returns actors to rest.
  var playing=fadingBattleCues.Count>0;
  // A copy is iterated because finished layers are removed inside the loop.
  foreach(var layer in fadingBattleCues.ToArray()){
   layer.Progress=(float)Math.Min(1,layer.Progress+delta/CombatCueLayer.BeatSeconds);layer.QueueRedraw();
   if(layer.Progress>=1){fadingBattleCues.Remove(layer);cueRoot.RemoveChild(layer);layer.QueueFree();}}
  if(playing)ShowActorMotion();
  foreach(var f in fadingCards.ToArray()){
   // Alpha falls from 1 to 0 over FadeSeconds while the card rises 80 pixels a second; at 0.225
   // seconds it is half faded.
   f.Elapsed+=delta;var t=(float)Math.Min(1,f.Elapsed/FadeSeconds);f.Card.Modulate=new(1,1,1,1-t);f.Card.Position+=new Vector2(0,-80*(float)delta);
   if(t>=1){fadingCards.Remove(f);f.Layer.RemoveChild(f.Card);f.Card.QueueFree();}}
  if(battleBeats.Count>0){
   beatTime+=delta;var beat=battleBeats[beatIndex];
   // From the impact on, the health rows show the run as this beat left it.
   if(!beatShown&&beatTime/CombatCueLayer.BeatSeconds>=CombatCueLayer.ImpactProgress){beatShown=true;var scope=new CombatRefreshState();ShowCombatState(beat.After,ref scope);}
   // After the last beat the queue empties and RefreshFight shows the final state and unlocks the
   // hand.
   if(beatTime>=CombatCueLayer.BeatSeconds){if(++beatIndex<battleBeats.Count)StartBeat();else{battleBeats.Clear();RefreshFight();}}}
  if(journey!=null){
   journeyTime+=delta;journey.Progress=(float)Math.Min(1,journeyTime/JourneySeconds);journey.QueueRedraw();
   // When the walk ends, Refresh builds the new encounter's fight view, since fight was cleared
   // and inFight is set.
   if(journeyTime>=JourneySeconds){journey=null;Refresh();}}}
 void ShowResult(){
  var run=game.Run!;var v=Column(12);
  // A victory offers Continue or Camp; a defeat or an abandoned run shows its last log line.
  if(run.Phase==RunPhase.Victory){
   v.AddChild(Label("Victory!",30,Gold));
   v.AddChild(Label($"+{AcornText(run.LastReward)} acorns · {run.LastRecovery} health recovered",18,TextColor));
   v.AddChild(Button("Continue",ContinueRun));v.AddChild(Button("Camp",BackToCamp));}
  else{
   v.AddChild(Label(run.Phase==RunPhase.Defeat?"Defeat":"Back at camp",30,Gold));
   var last=Label(run.Log.LastOrDefault()??"",16,TextColor);last.AutowrapMode=TextServer.AutowrapMode.WordSmart;last.CustomMinimumSize=new(420,0);v.AddChild(last);
   v.AddChild(Button("Back to camp",BackToCamp));}
  OpenOverlay(v);}
 /// <summary>
 /// The run stays in the game, so Camp can offer "Continue run" after a victory.
 /// </summary>
 void BackToCamp(){inFight=false;Refresh();}
 /// <summary>Walks the forest to the next encounter, or shows the demo's end.</summary>
 void ContinueRun(){
  // The floor is read before Continue, which moves the run to the next one.
  var from=game.Run!.Floor;var result=game.Continue();
  if(result!=null){message=result;var v=Column(12);v.AddChild(Label(result,20,Gold));v.AddChild(Button("Back to camp",BackToCamp));OpenOverlay(v);return;}
  // On success the run is saved and the fight view dropped; the journey takes over content until
  // _Process refreshes.
  Save();message="";CloseOverlay();fight=null;inFight=true;Clear(content);
  content.AddChild(journey=new ForestJourney{FromFloor=from,ToFloor=game.Run.Floor}.Full());journeyTime=0;}
 /// <summary>The smoke run: a new, unsaved profile plays a turn through the view's own controls.</summary>
 void SmokeRun(){
  try{
   PressButton("Start run");
   // Each Expect checks the run after one action through the real controls; any throw lands in the
   // catch below.
   var run=game.Run!;Expect(run is{Phase:RunPhase.Combat,Turn:1},"a run starts in combat");
   // Plays the first card in hand the current energy can pay for.
   PlayCard(run.Hand.First(id=>Catalog.ById[id].Energy<=run.Energy));
   Expect(run.Discard.Count==1&&run.Hand.Count>=4,"a played card goes to the discard");
   // End turn also starts beat playback, but the game state is already updated when this check
   // runs.
   PressButton("End turn");Expect(run.Turn==2||run.Phase!=RunPhase.Combat,"the turn ends");
   PressButton("Abandon");Expect(run.Phase==RunPhase.ReturnedToCamp,"the run is abandoned");
   // "Back to camp" is pressed in the result overlay that Abandon leads to.
   PressButton("Back to camp");Expect(!inFight,"the camp is back");
   // Exits with 0 on a pass; the catch exits with 1 after printing the failure.
   GD.Print("Smoke run passed.");GetTree().Quit(0);}
  catch(Exception e){GD.PrintErr(e.Message);GetTree().Quit(1);}}
}
