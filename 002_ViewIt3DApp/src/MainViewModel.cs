/*
 * Loads a file, or a named part of one, into the scene as a new object, and hooks its view model
 * into the object list, the selection, groups and any scan or comparison session before the import
 * runs off the UI thread. If a point cloud's estimated count is above the streaming threshold or
 * the renderer's point budget, it is loaded through an on-disk cache as a streamed cloud. Anything
 * smaller goes straight through the importer. A shared counter of active loads drives IsLoading
 * and the refresh timer, and the finally block decrements it for every load that got past the
 * increment. A self-test clicks rows in the part list and reports the mark states and whether
 * viewport screenshots match the unmarked image.
 */
using ViewIt3D.App.Mvvm;using ViewIt3D.App.Rendering;using ViewIt3D.App.Services;using ViewIt3D.Core.Import;using ViewIt3D.Core.Localization;using ViewIt3D.Core.Services;using ViewIt3D.Core.Streaming;using System.Collections.ObjectModel;using System.Diagnostics;using System.IO;using System.Text;using System.Text.Json;using System.Windows;using System.Windows.Input;using System.Windows.Threading;namespace ViewIt3D.App.ViewModels{
public sealed partial class MainViewModel:ObservableObject{
/// <summary>Lädt eine Datei (oder ein schon benanntes Teil daraus) als neues Objekt in die Szene.
/// Sehr große Punktwolken werden über einen Cache von der Platte nachgeladen.</summary>
private async Task LoadAsync(string path,LoadPart? part=null)
{var group=_dropGroup;var importer=ImporterRegistry.Find(path);DepthMapParameters? depthMap=null;
// Depth maps need parameters. Values saved with the scene come first, otherwise the user is asked,
// and a null answer ends the load before anything is added.
if(importer is DepthMapImporter){depthMap=_sceneDepthMaps.GetValueOrDefault(path)??AskDepthMap(path);if(depthMap==null)return;}
// STEP part choice is skipped while a scene is being opened, and the chosen result replaces path
// for everything after it.
if(importer is StepImporter&&!_openingScene){var chosen=await ChooseStepPartsAsync(path);if(chosen==null)return;path=chosen;}
var model=new SceneObject(_renderer.Device,path,part?.Name);
// The change callback runs after each change to the object's display state (shown, colour,
// transparency, parts): it refreshes what the window shows of the scene and redraws the view.
// Removing is left to the remove commands.
var vm=new SceneObjectViewModel(model,ObjectPalette.ForIndex(_colorCounter++),AfterSceneChanged);
vm.Peers=MenuTargets;vm.PartSelected+=OnPartSelected;
model.OriginKnown+=_scene.OnOriginKnown;model.Progress+=(_,p)=>vm.Progress=p*100;model.StatusChanged+=(_,text)=>StatusText=text;
vm.DepthMap=depthMap;
// With an empty scene the camera flag is reset, so the finally block fits the view to this first
// object.
if(Objects.Count==0)_viewport.UserMovedCamera=false;
if(part?.Hidden??false)model.Visible=false;
var scanRow=part?.Session?.Row;
if(scanRow!=null){vm.ScanFile=scanRow;vm.Group=Objects.FirstOrDefault(o=>o.ScanFile==scanRow)?.Group;}
var cx=part?.Cx;
// The comparison session also stores this view model at the part's index.
if(cx!=null){vm.ScanFile=cx.Row;vm.Group=Objects.FirstOrDefault(o=>o.ScanFile==cx.Row)?.Group;cx.MeshObjects[part!.Index]=vm;}
var xrl=part?.Xrl;
if(xrl!=null){vm.ScanFile=xrl.Row;vm.Group=Objects.FirstOrDefault(o=>o.ScanFile==xrl.Row)?.Group;}
vm.Group??=group;
_scene.Add(model);Objects.Add(vm);
// Preloaded parts are added without taking the selection.
if(part?.Preloaded==null)Selected=vm;
OnPropertyChanged(nameof(HasObjects));
_activeLoads++;OnPropertyChanged(nameof(IsLoading));_refreshTimer.Start();
StatusText=L.F("Lade {0} …",model.Name);
var clock=Stopwatch.StartNew();long bytes=0;var ext=Path.GetExtension(path);
try{
RememberRecent(path);
bytes=File.Exists(path)?new FileInfo(path).Length:0;
vm.EstimatedSeconds=part?.Preloaded!=null?null:LoadTimeEstimator.Estimate(_settings.LoadHistory,ext,bytes);
vm.LoadClock.Start();UpdateLoadProgress();
var options=new ImportOptions{PointBudget=_renderer.PointBudget,DepthMap=depthMap,SubItem=part?.Index,Preloaded=part?.Preloaded};
// A named part uses its known count. A depth map yields -1, so it is never streamed. Otherwise the
// count is estimated from the file.
long points=part==null?(depthMap==null?PointCountEstimator.Estimate(path):-1):part.Points;
// With a threshold of 50 million, an estimate of 60 million points is streamed. So is any count
// above the GPU point budget.
bool streamed=points>_settings.StreamThresholdMillions*1e6||points>_renderer.PointBudget;
ImportInfo info;
if(streamed){
var (cache,created)=await Task.Run(()=>OpenOrBuildCache(path,part?.Index,importer,model,vm),model.Cancellation);
// Gigabytes become bytes: 2.0 gives 2147483648.
var cloud=new StreamedCloud(_renderer.Device,cache,(long)(_settings.GpuCacheGigabytes*1073741824.0));
model.ChunkAdded+=_=>{vm.Refresh();_viewport.Invalidate();};model.AttachStream(cloud);
info=new ImportInfo{Format=cache.Header.Format};
info.Notes.Add(created?L.F("Von der Platte nachgeladen – Cache angelegt ({0:N0} MB).",new FileInfo(cache.Path).Length/1048576.0)
:L.T("Von der Platte nachgeladen – vorhandener Cache verwendet."));}
else info=await Task.Run(()=>importer.Import(path,model,options),model.Cancellation);
// If the object was removed during the import, its results are dropped, but the finally block
// still runs.
if(!Objects.Contains(vm))return;
model.Info=info;
if(info.VertexDeviations is{}deviations&&part?.Cx is{}cxSession)ApplyCxCompare(cxSession,part.Index,vm,info,deviations);
if(info.PreferHeightColors)model.ColorByHeight=true;
vm.Format=info.Format;vm.Notes=string.Join("\n",info.Notes);
if(info.Parts.Count>1){vm.SetParts(info.Parts,info.PartStats);
if(!info.PartsAreLayers&&!info.PartsAreBoxes)vm.UpdateSuggestions(MinPartDiagonal);
if(info.HiddenParts.Count>0)vm.SetPartsVisible(info.HiddenParts,false);
RefreshPartList();}
vm.LoadTime=clock.Elapsed;vm.DirectionsLoaded();
if(info.Scan is{}scan)StartScanSession(vm,scan,info.VertexMaps);
else if(part?.Session is{}session){session.AddObject(vm,part.Preloaded,info.VertexMaps);RefreshScanPanel();}
// Timings are recorded only for full, non-streamed, non-depth-map loads not served from a cache,
// or for CSF parts without preloaded data, so the estimator learns real import times.
if(!streamed&&(part==null||importer is CsfImporter&&part.Preloaded==null)&&depthMap==null&&!info.FromCache)
{LoadTimeEstimator.Remember(_settings.LoadHistory,ext,bytes,clock.Elapsed.TotalSeconds);Save();}
_loadFinishedText=L.F("{0} geladen in {1:0.0} s",model.Name,clock.Elapsed.TotalSeconds);
StatusText=_loadFinishedText;}
catch(OperationCanceledException){
if(Objects.Contains(vm))Remove(vm);
StatusText=L.F("Laden abgebrochen: {0}",model.Name);}
catch(Exception ex){
if(Objects.Contains(vm))Remove(vm);
// A single inner exception, or a set made only of ImportExceptions, is unwrapped to the first one,
// so the message names the actual cause.
if(ex is AggregateException aggregate&&aggregate.Flatten().InnerExceptions is{Count:>0}inner&&(inner.Count==1||inner.All(e=>e is ImportException)))ex=inner[0];
// ImportExceptions are shown without logging. Other types are logged, and their type name is
// prefixed to the message.
if(ex is not ImportException)ErrorLog.Write("Laden",ex);
var message=ex is ImportException?ex.Message:ex.GetType().Name+": "+ex.Message;
StatusText=L.F("Fehler: {0} – {1}",model.Name,message);
if(!NonInteractive)MessageBox.Show(L.F("{0} konnte nicht geladen werden.\n\n{1}",model.Name,message),"VIEW IT 3D",MessageBoxButton.OK,MessageBoxImage.Warning);}
finally{
vm.IsLoading=false;vm.LoadClock.Stop();vm.Refresh();
_activeLoads--;OnPropertyChanged(nameof(IsLoading));
// The timer keeps running while other loads remain and the shared progress is recalculated.
if(_activeLoads==0)_refreshTimer.Stop();else UpdateLoadProgress();
if(!_viewport.UserMovedCamera)_viewport.FitAll();
AfterSceneChanged();CommandManager.InvalidateRequerySuggested();}}
/// <summary>Selbsttest der Teilsliste: klickt Zeilen an und ab und hält fest,
/// wie Markierung und Bild darauf reagieren.</summary>
private async Task<string> TestPartListClicks(string stem,Action<PartAnalysisRow,int> click)
{ActivePanel="PartList";var owner=PartListOwner;
if(owner==null)return "Keine Baugruppe";
// The pause lets the panel appear before the reference screenshot is taken.
await Task.Delay(500);
var report=new StringBuilder();
var normal=await Shot("normal");
var rows=owner.AnalysisRows.Take(3).ToList();
foreach(var row in rows)click(row,1);
report.AppendLine($"Drei Klicks: {Marks()}");
await Shot("drei");
WindowShot(Application.Current.MainWindow,stem+"_liste_drei.png");
click(rows[1],1);
report.AppendLine($"Zweite Zeile nochmal: {Marks()}");
var second=await Shot("zwei");
// The comparison is on the saved PNG bytes, so any pixel change counts as different.
report.AppendLine($"Bild unterscheidet sich von normal: {!second.AsSpan().SequenceEqual(normal)}");
click(rows[0],1);
report.AppendLine($"Erste Zeile nochmal: {Marks()}");
click(rows[2],1);
report.AppendLine($"Dritte Zeile nochmal: {Marks()}");
report.AppendLine($"Bild wieder wie normal: {(await Shot("wieder")).AsSpan().SequenceEqual(normal)}");
click(rows[0],1);click(rows[1],1);
report.AppendLine($"Zwei markiert: {Marks()}");
ClearMarksCommand.Execute(null);
report.AppendLine($"Alle Teile wieder normal: {Marks()}");
report.AppendLine($"Bild wieder wie normal: {(await Shot("knopf")).AsSpan().SequenceEqual(normal)}");
click(rows[0],1);click(rows[0],2);
report.AppendLine($"Doppelklick: {Marks()}, Fenster {(_partWindow==null?"zu":"offen")}");
// Isolation and marks are cleared so the test leaves the view unmarked.
IsIsolated=false;ClearMarks();
return report.ToString();
// Yielding at background priority lets pending layout and rendering finish before the viewport
// image is written and read back.
async Task<byte[]> Shot(string name){await Dispatcher.Yield(DispatcherPriority.Background);return File.ReadAllBytes(ViewportShot(stem+"_"+name+".png"));}
// Each row appears as x when marked and - otherwise, e.g. "x - x".
string Marks()=>string.Join(" ",owner.AnalysisRows.Select(r=>r.IsMarked?"x":"-"));}
}}
