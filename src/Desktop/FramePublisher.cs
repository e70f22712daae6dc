/*
 * Decodes posted base64 frames and writes them to a file on a worker that keeps only the newest
 * pending frame.
 */
namespace PlatinaLabMultiplayer.Desktop;
public sealed class FramePublisher : IDisposable{private const int MaxEncodedFrameChars=131072;private readonly LatestValueWorker<string> worker;public Task Completion=>worker.Completion;
/// <summary>
/// Strings longer than 131072 characters are refused before queuing, and invalid base64 is dropped.
/// </summary>
public FramePublisher(string path){worker=new(encoded=>{try{FrameFile.TryWrite(path,Convert.FromBase64String(encoded));}catch(FormatException){}},null);}public bool Post(string encoded)=>encoded.Length<=MaxEncodedFrameChars&&worker.Post(encoded);public void Dispose()=>worker.Dispose();}
