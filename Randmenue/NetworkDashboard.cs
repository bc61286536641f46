/*
 * Shows the computers reported by a network discovery as a column of buttons, each of which opens
 * that computer in the shell. While the control is loaded, a one-second timer asks the discovery
 * for a non-forced refresh and then re-renders. The Aktualisieren button asks for a forced refresh
 * instead. Rendering reads the discovery's snapshot and stops early when its revision is
 * unchanged; it rebuilds the buttons only when the computer list differs. A status line shows an
 * error, a searching hint or a not-found hint. Updated fires after each render that gets past the
 * revision check, so a host can recheck which buttons fit its viewport.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace Randmenue;

/// <summary>Lists the network computers found by the network discovery.</summary>
internal sealed class NetworkDashboard:UserControl
{
 readonly NetworkDiscovery discovery;
 internal event System.Action? Updated;
 internal IReadOnlyList<NetworkComputer> Computers{get;private set;}=[];
 readonly StackPanel devices=new();
 readonly TextBlock status=new() { TextWrapping=TextWrapping.Wrap,Margin=new(6,4,6,6),FontSize=11 };
 readonly List<Button> entries=[];
 readonly DispatcherTimer timer=new() { Interval=System.TimeSpan.FromSeconds(1) };
 /// <summary>
 /// Starts at -1, so the first Render continues unless the snapshot's revision is also -1.
 /// </summary>
 long revision=-1;
 internal NetworkDashboard(int fontSize=13,NetworkDiscovery? discovery=null)
 {
  // Without an argument, the shared discovery instance is used.
  this.discovery=discovery??NetworkDiscovery.Shared;
  var stack=new StackPanel { VerticalAlignment=VerticalAlignment.Top };
  var commands=new WrapPanel { Margin=new(3) };
  var refresh=new Button { Content="Aktualisieren",Padding=new(7,4,7,4),Margin=new(0,0,4,0) };
  refresh.Click+=(_,_)=>Refresh(); commands.Children.Add(refresh);
  var explorer=new Button { Content="Im Explorer öffnen ↗",ToolTip="Windows-Netzwerkübersicht öffnen",Padding=new(7,4,7,4) };
  AutomationProperties.SetName(explorer,explorer.ToolTip!.ToString());
  explorer.Click+=(_,_)=>ShellItems.OpenNetwork(); commands.Children.Add(explorer);
  stack.Children.Add(commands); stack.Children.Add(devices); stack.Children.Add(status);
  Content=stack; status.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); timer.Tick+=(_,_)=>{this.discovery.Refresh(false);Render(fontSize);};
  // The timer runs only between Loaded and Unloaded, so an unloaded control stops polling.
  Loaded+=(_,_)=>{timer.Start();this.discovery.Refresh(false);Render(fontSize);};Unloaded+=(_,_)=>timer.Stop();FontSize=fontSize;
 }
 internal void Refresh(){discovery.Refresh(true);Render((int)FontSize);}
 internal void Render(int fontSize)
 {
  // If revision 5 was already rendered, later calls that still see revision 5 return here without
  // touching the UI or firing Updated.
  var snapshot=discovery.Snapshot;if(revision==snapshot.Revision)return;revision=snapshot.Revision;
  // Records compare Name and Path by value, so a new revision with the same computers keeps the
  // existing buttons and only updates the status.
  if(!Computers.SequenceEqual(snapshot.Computers))
  {
   Computers=snapshot.Computers;devices.Children.Clear();entries.Clear();
   foreach(var computer in Computers)
   {
    var content=new DockPanel();
    var icon=CategoryIcons.Create("network",(Brush)FindResource("Ink"),20); icon.Margin=new(0,0,5,0); DockPanel.SetDock(icon,Dock.Left); content.Children.Add(icon);
    content.Children.Add(new TextBlock { Text=computer.Name,Foreground=(Brush)FindResource("Ink"),FontSize=fontSize,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center });
    var button=new Button { Content=content,Tag=computer,ToolTip=computer.Path,Padding=new(8,6,8,6),Margin=new(3,1,3,1),HorizontalContentAlignment=HorizontalAlignment.Stretch };
    AutomationProperties.SetName(button,"Netzwerkrechner "+computer.Name);button.Click+=(_,_)=>ShellItems.OpenNetworkComputer(computer.Path);entries.Add(button);devices.Children.Add(button);
   }
  }
  // An error takes precedence. With computers listed and no error, the text is empty.
  status.Text=snapshot.Error??(Computers.Count>0?"":snapshot.Searching?"Netzwerkrechner werden gesucht …":"Keine Netzwerkrechner gefunden. Prüfe, ob die Windows-Netzwerkerkennung eingeschaltet ist.");
  status.Visibility=status.Text.Length==0?Visibility.Collapsed:Visibility.Visible; Updated?.Invoke();
 }
 /// <summary>
 /// Reads the computers back from the buttons' Tags, in list order, keeping only those not fully
 /// inside the viewport.
 /// </summary>
 internal IReadOnlyList<NetworkComputer> Overflow(FrameworkElement viewport)=>entries.Where(button=>!FolderBand.IsFullyVisible(button,viewport)).Select(button=>(NetworkComputer)button.Tag!).ToArray();
 /// <summary>
 /// Hidden keeps each button's layout slot, so positions do not shift. Turning off hit testing and
 /// focus stops hidden buttons from being clicked or tabbed to.
 /// </summary>
 internal void UpdateOverflow(FrameworkElement viewport){foreach(var button in entries){var visible=FolderBand.IsFullyVisible(button,viewport);button.Visibility=visible?Visibility.Visible:Visibility.Hidden;button.IsHitTestVisible=visible;button.Focusable=visible;}}
}

/// <summary>A Windows-Explorer network computer visible in the Randmenü.</summary>
internal sealed record NetworkComputer(string Name,string Path);

/// <summary>An immutable state published by the network discovery.</summary>
internal sealed record NetworkSnapshot(IReadOnlyList<NetworkComputer> Computers,bool Searching,string? Error,long Revision);
