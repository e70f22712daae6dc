/*
 * Turns JSON files dropped into a folder into queued commands. Poll schedules a background pass,
 * and TryTake drains the parsed commands.
 */
using System.Text.Json;
namespace PlatinaLabMultiplayer.Desktop;
public sealed class FileCommandInbox : IDisposable{private readonly LatestValueWorker<bool> worker;public Task Completion=>worker.Completion;
private readonly System.Collections.Concurrent.ConcurrentQueue<DesktopCommand> ready=new();
/// <summary>
/// Each pass reads at most 12 files in name order and stops once 32 commands are queued. Files over
/// 8192 bytes or with malformed JSON are deleted. IO or access errors end the pass and leave the
/// file for a later poll.
/// </summary>
public FileCommandInbox(string folder,Action<Exception>? error=null){worker=new(_=>{foreach(var file in Directory.EnumerateFiles(folder,"*.json").OrderBy(x=>x).Take(12)){if(ready.Count>=32)return;try{if(new FileInfo(file).Length>8192){File.Delete(file);continue;}var command=JsonSerializer.Deserialize<DesktopCommand>(File.ReadAllText(file));File.Delete(file);if(command is not null)ready.Enqueue(command);}catch(IOException){return;}catch(UnauthorizedAccessException){return;}catch(JsonException){File.Delete(file);}}},error);}
public void Poll()=>worker.Post(true);public bool TryTake(out DesktopCommand command)=>ready.TryDequeue(out command!);public void Dispose()=>worker.Dispose();}
