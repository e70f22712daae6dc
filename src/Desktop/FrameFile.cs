/*
 * Stores and loads a single frame file. TryWrite writes the bytes to a temporary file and then
 * moves it over the target. Read copies the file into a pooled buffer, which Dispose returns to
 * the pool.
 */
using System.Buffers;
namespace PlatinaLabMultiplayer.Desktop;
public sealed class FrameFile:IDisposable{public const int MaxBytes=96*1024;byte[]? buffer;public int Length{get;private set;}public ReadOnlySpan<byte> Bytes=>buffer is null?ReadOnlySpan<byte>.Empty:buffer.AsSpan(0,Length);private FrameFile(){}
/// <summary>
/// Input is rejected if it is under 3 bytes, over 96 KiB, or does not start with the JPEG marker FF
/// D8. The target is replaced only after the whole write completes.
/// </summary>
public static bool TryWrite(string path,ReadOnlySpan<byte> bytes){if(bytes.Length<3||bytes.Length>MaxBytes||bytes[0]!=0xFF||bytes[1]!=0xD8)return false;try{using(var stream=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None))stream.Write(bytes);File.Move(path+".tmp",path,true);return true;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
/// <summary>
/// Files under 2 bytes or over MaxBytes give an empty frame. A read returning zero before Length
/// means the file shrank mid-read, so the buffer is returned and the read throws. The rented array
/// can be longer than Length, which is why Bytes slices it.
/// </summary>
public static FrameFile Read(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);var frame=new FrameFile();var size=stream.Length;if(size<2||size>MaxBytes)return frame;frame.Length=(int)stream.Length;frame.buffer=ArrayPool<byte>.Shared.Rent(frame.Length);try{for(var offset=0;offset<frame.Length;){var read=stream.Read(frame.buffer,offset,frame.Length-offset);if(read==0)throw new EndOfStreamException("Frame changed while reading");offset+=read;}}catch{frame.Dispose();throw;}return frame;}public void Dispose(){var rented=Interlocked.Exchange(ref buffer,null);Length=0;if(rented is not null)ArrayPool<byte>.Shared.Return(rented);}}
