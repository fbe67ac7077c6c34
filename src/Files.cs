using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ListEditor {
public sealed class TextFile{ public string Text,EncodingName,NewLine; public byte[] Fingerprint; }
public static class TextFiles{
 /// <summary>
 /// Names shown to the user, each with the code page it stands for in Codes at the same index.
 /// </summary>
 public static readonly string[] Encodings={"UTF-8","UTF-8 BOM","UTF-16 LE","UTF-16 BE","Windows-1251","KOI8-R","CP866"}; static readonly string[] Codes={"utf-8","utf-8","utf-16","utf-16BE","windows-1251","koi8-r","cp866"};
 /// <summary>
 /// Encoding fails on characters the code page lacks; decoding puts U+FFFD for bytes it can't read.
 /// </summary>
 static Encoding Get(string name){return Encoding.GetEncoding(Codes[Array.IndexOf(Encodings,name)],EncoderFallback.ExceptionFallback,DecoderFallback.ReplacementFallback);}
 static byte[] Preamble(string name){return name=="UTF-8"?new byte[0]:Get(name).GetPreamble();}
 /// <summary>
 /// Without a forced encoding: a byte order mark names it, else bytes that are valid UTF-8 are
 /// UTF-8, else the file is taken as Windows-1251. The first newline kind found names the file's.
 /// </summary>
 public static TextFile Read(string path,string forcedEncoding){byte[] bytes=File.ReadAllBytes(path);string name=forcedEncoding??Encodings.FirstOrDefault(e=>Preamble(e).Length>0&&StartsWith(bytes,Preamble(e)))??(IsUtf8(bytes)?"UTF-8":"Windows-1251");int skip=StartsWith(bytes,Preamble(name))?Preamble(name).Length:0;string text=Get(name).GetString(bytes,skip,bytes.Length-skip);return new TextFile(){Text=Normalize(text),EncodingName=name,NewLine=text.Contains("\r\n")?"CRLF":text.Contains("\n")?"LF":text.Contains("\r")?"CR":"CRLF",Fingerprint=Hash(bytes)};}
 static bool StartsWith(byte[] bytes,byte[] prefix){return bytes.Length>=prefix.Length&&prefix.SequenceEqual(bytes.Take(prefix.Length));}
 static bool IsUtf8(byte[] bytes){try{new UTF8Encoding(false,true).GetString(bytes);return true;}catch(DecoderFallbackException){return false;}}
 public static byte[] Encode(string text,string encodingName,string newLine){string body=Normalize(text);if(newLine!="LF")body=body.Replace("\n",newLine=="CR"?"\r":"\r\n");return Preamble(encodingName).Concat(Get(encodingName).GetBytes(body)).ToArray();}
 public static byte[] Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return sha.ComputeHash(bytes);}
 public static bool HasChanged(string path,byte[] fingerprint){return !File.Exists(path)||fingerprint==null||!Hash(File.ReadAllBytes(path)).SequenceEqual(fingerprint);}
 /// <summary>
 /// The bytes go to a flushed temporary file beside the target, which then takes the target's
 /// place, so an interrupted write leaves either the old file or the new one.
 /// </summary>
 public static void AtomicWrite(string path,byte[] bytes){string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(FileStream stream=new FileStream(temporary,FileMode.CreateNew)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}try{if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}catch{File.Delete(temporary);throw;}}
 public static string Normalize(string text){return text.Replace("\r\n","\n").Replace('\r','\n');}
}
public static class LocalStore{
 /// <summary>
 /// A missing file reads as a new value; a file that can't be read throws.
 /// </summary>
 public static T Read<T>(string path) where T:new(){if(!File.Exists(path))return new T();using(FileStream stream=File.OpenRead(path))return (T)new XmlSerializer(typeof(T)).Deserialize(stream);}
 public static void Write<T>(string path,T value){using(MemoryStream stream=new MemoryStream()){new XmlSerializer(typeof(T)).Serialize(stream,value);TextFiles.AtomicWrite(path,stream.ToArray());}}
}
public sealed class Preferences{
 public bool Dark=true,Maximized,RestoreSession,LineNumbers,WordWrap=true; public int TypographyVersion,Width=1200,Height=800; public string FontName="Consolas"; public float FontSize=15f,Zoom=1f; public List<string> Recent;
}
public sealed class SessionState{ public int Active; public List<SessionEntry> Documents=new List<SessionEntry>(); }
public sealed class SessionEntry{ public string Id,Path,Title,EncodingName,NewLine,Snapshot; public bool Dirty; public int Cursor; public byte[] Fingerprint; }
}
