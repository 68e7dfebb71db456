/*
 * Runs the downloader's checks against synthetic inputs and reports either a pass count or the
 * first failure. Run drives them in order: RSA signatures, HTTP range rules, tar entry names, a
 * hand-built tar archive, hashing and JSON, then two loopback HTTP scenarios through Engine. Check
 * and Reject add to the shared static passed counter, and the first failing check throws out to
 * Run's catch. Results go to self-test-results.txt beside the executable; scratch data goes in a
 * per-run folder there and in a short folder under the system temp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Text;

namespace PublicDownloader {
internal static class SelfTests {
 /// <summary>
 /// Static and never reset, so a second Run in the same process reports the sum of both runs.
 /// </summary>
 static int passed;
 /// <summary>
 /// Nothing between here and Run catches this, so one failure skips every later check.
 /// </summary>
 static void Check(bool ok, string name) { if(!ok) throw new Exception("FALHOU: "+name); passed++; }
 /// <summary>
 /// Passes when the action throws an exception of any type; returning normally fails the check.
 /// </summary>
 static void Reject(Action action,string name){ bool rejected=false; try{action();}catch{rejected=true;} Check(rejected,name); }
 /// <summary>
 /// Writes the ASCII bytes of s at the offset with no terminator added, so any NUL must be part of
 /// s.
 /// </summary>
 static void Text(byte[] b,int at,string s){ var e=Encoding.ASCII.GetBytes(s); Buffer.BlockCopy(e,0,b,at,e.Length); }
 /// <summary>
 /// Tar header checksum: the eight checksum bytes (148-155) count as spaces, every byte of h is
 /// summed as unsigned, and the sum is stored as six octal digits, a NUL and a space. h must hold
 /// only the 512-byte header, because the whole array is summed.
 /// </summary>
 static void Checksum(byte[] h){ for(int i=148;i<156;i++) h[i]=32; int s=0; foreach(byte v in h) s+=v; Text(h,148,Convert.ToString(s,8).PadLeft(6,'0')+"\0 "); }
 /// <summary>
 /// Builds a 2048-byte ustar archive: a header block, the three data bytes abc in a zero-padded
 /// block, then two zero blocks as the end marker. The size field is octal 3, and type 48 is '0', a
 /// regular file. The header is copied into its own 512-byte array before Checksum so that the data
 /// and the tail are not summed, then copied back.
 /// </summary>
 static byte[] Tar(string name,byte type){ var h=new byte[2048]; Text(h,0,name); Text(h,100,"0000644\0"); Text(h,108,"0000000\0"); Text(h,116,"0000000\0"); Text(h,124,"00000000003\0"); Text(h,136,"00000000000\0"); h[156]=type; Text(h,257,"ustar\0"); Text(h,263,"00"); var header=new byte[512]; Buffer.BlockCopy(h,0,header,0,512); Checksum(header); Buffer.BlockCopy(header,0,h,0,512); Text(h,512,"abc"); return h; }
 /// <summary>
 /// files=1 and archiveSize=2048 match the single entry and the length of a Tar archive.
 /// </summary>
 static Release Synthetic(){ return new Release{schema=1,version="test",root=Config.Root,files=1,archiveSize=2048}; }
 /// <summary>
 /// Reads one byte at a time so nothing past the blank line that ends the headers is consumed.
 /// Returns what it has if the stream ends first, and throws past 8192 characters.
 /// </summary>
 static string ReadRequest(Stream s){ int b; var builder=new StringBuilder(); while((b=s.ReadByte())>=0){ builder.Append((char)b); if(builder.ToString().EndsWith("\r\n\r\n")) break; if(builder.Length>8192) throw new Exception("request too large"); } return builder.ToString(); }
 /// <summary>
 /// A one-shot loopback server on a free port answers one request while a 3-byte partial "012"
 /// stands for a 10-byte archive. With 206 it sends bytes 3-9 (7 bytes) and Content-Range 3-9/10,
 /// or 2-9/10 when badRange; with 200 it sends all ten bytes. Good cases must end as 0123456789,
 /// and the bad one must throw and leave 012. Stopping the listener in finally unblocks a pending
 /// accept. A server exception is rethrown after the join, and every case requires a Range header
 /// starting at byte 3.
 /// </summary>
 static void HttpCase(string temp,int status,bool badRange){ var listener=new TcpListener(IPAddress.Loopback,0); listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; Exception serverError=null; string request=""; var thread=new Thread(()=>{ try{ using(TcpClient client=listener.AcceptTcpClient()){ client.ReceiveTimeout=5000; client.SendTimeout=5000; using(Stream s=client.GetStream()){ request=ReadRequest(s); string body=status==200?"0123456789":"3456789"; string headers="HTTP/1.1 "+status+(status==200?" OK":" Partial Content")+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n"+(status==206?"Content-Range: bytes "+(badRange?"2":"3")+"-9/10\r\n":"")+"\r\n"; var reply=Encoding.ASCII.GetBytes(headers+body); s.Write(reply,0,reply.Length); } } }catch(Exception x){serverError=x;} }); thread.IsBackground=true; thread.Start(); string partial=Path.Combine(temp,"http-"+status+"-"+badRange+".part"); File.WriteAllText(partial,"012",Encoding.ASCII); var release=new Release{archiveUrl="http://127.0.0.1:"+port+"/test.tar",archiveSize=10}; try{ if(badRange) Reject(()=>Engine.Download(release,partial,CancellationToken.None,(a,b,c)=>{}),"HTTP range inválido rejeitado"); else { Engine.Download(release,partial,CancellationToken.None,(a,b,c)=>{}); Check(File.ReadAllText(partial)=="0123456789","HTTP "+status+" corpo correto"); } } finally { listener.Stop(); thread.Join(6000); } if(serverError!=null) throw serverError; Check(request.IndexOf("Range: bytes=3-",StringComparison.OrdinalIgnoreCase)>=0,"HTTP envia Range real"); if(badRange) Check(File.ReadAllText(partial)=="012","parcial preservado após range inválido"); }
 /// <summary>
 /// PUBLIC_DOWNLOADER_BOOTSTRAP points at a loopback listener that serves release.json and a 384-byte
 /// release.sig nobody signed: FetchRelease must fetch both and reject the manifest at the signature,
 /// as --verify-manifest must. Engine.Install then installs a package found whole as the partial,
 /// with the executable that MainForm opens. The variable is restored afterwards.
 /// </summary>
 static void ReleaseCases(string temp){ string saved=Environment.GetEnvironmentVariable("PUBLIC_DOWNLOADER_BOOTSTRAP"); var listener=new TcpListener(IPAddress.Loopback,0); listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; var paths=new List<string>(); var thread=new Thread(()=>{ try{ while(true) using(TcpClient client=listener.AcceptTcpClient()) using(Stream s=client.GetStream()){ string path=ReadRequest(s).Split(' ')[1]; lock(paths) paths.Add(path); byte[] body=path.EndsWith(".sig")?new byte[384]:Encoding.UTF8.GetBytes("{\"schema\":1}"), head=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n"); s.Write(head,0,head.Length); s.Write(body,0,body.Length); } }catch{} }); thread.IsBackground=true; thread.Start();
  // The server answers every path: .sig with 384 zero bytes, anything else with the same small
  // JSON. valid() builds a fresh Release on each call, so each change in the loop starts from the
  // rule-abiding one, whose archive URL shares the bootstrap's host and port.
  string shortBase=Path.Combine(Path.GetTempPath(),"pd-"+Guid.NewGuid().ToString("N").Substring(0,8)); Func<Release> valid=()=>{ Release v=Synthetic(); v.archiveSha256=new string('0',64); v.archiveUrl="http://127.0.0.1:"+port+"/downloads/pacote.tar"; return v; };
  // Bootstrap is a property read on each access, so setting the variable here sends Engine to the
  // loopback server.
  try{ Environment.SetEnvironmentVariable("PUBLIC_DOWNLOADER_BOOTSTRAP","http://127.0.0.1:"+port+"/downloads/release.json");
  // The server thread fills paths, hence the lock; the expected order is manifest first, then
  // signature.
  string error=""; try{ Engine.FetchRelease(CancellationToken.None); }catch(Exception x){ error=x.Message; } lock(paths) Check(error=="Assinatura RSA-SHA256 inválida. Manifesto rejeitado." && string.Join(" ",paths)=="/downloads/release.json /downloads/release.sig","FetchRelease busca manifesto e assinatura no bootstrap e recusa a assinatura");
  // ValidateRelease fails only by throwing, which would end Run, so reaching Check(true) is the
  // pass.
  Engine.ValidateRelease(valid()); Check(true,"pacote no host e porta do bootstrap");
  // Another host, another port, another root and a version ending in "." are each refused.
  foreach(Action<Release> change in new Action<Release>[]{x=>x.archiveUrl="http://localhost:"+port+"/downloads/pacote.tar",x=>x.archiveUrl="http://127.0.0.1:"+(port+1)+"/downloads/pacote.tar",x=>x.root="outra",x=>x.version="1.0."}){ Release bad=valid(); change(bad); Reject(()=>Engine.ValidateRelease(bad),"release fora das regras recusado"); }
  // The manifest is a serialized valid release with a 384-byte zero signature, so only the
  // signature can make it fail.
  string manifest=Path.Combine(temp,"release.json"), signature=Path.Combine(temp,"release.sig"); File.WriteAllBytes(manifest,Engine.Json(valid())); File.WriteAllBytes(signature,new byte[384]);
  // Main runs in-process and must return 1 and write a result starting with FAIL: to
  // manifest-verification.txt beside the executable.
  Check(Program.Main(new[]{"--verify-manifest",manifest,signature})==1 && File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"manifest-verification.txt")).StartsWith("FAIL:"),"--verify-manifest recusa manifesto não assinado");
  // Install refuses base paths of 90 characters or more, so the base folder is a short one under
  // the system temp folder.
  byte[] package=Tar(Config.Root+"/mhf.exe",48); Release r=valid(), wrong=valid(); using(var ms=new MemoryStream(package)) r.archiveSha256=Engine.Hash(ms,package.Length,CancellationToken.None,(a,b,c)=>{}); Directory.CreateDirectory(shortBase); foreach(Release p in new[]{r,wrong}) File.WriteAllBytes(Path.Combine(shortBase,".cybetix-"+p.archiveSha256+".tar.part"),package);
  // final is the folder Install returns; the record written there is read back to compare version
  // and hash.
  string final=Engine.Install(r,shortBase,true,CancellationToken.None,(a,b,c)=>{}); LocalRecord record=Engine.Parse<LocalRecord>(File.ReadAllBytes(Path.Combine(final,"instalacao-verificada.json")));
  // The folder name is CYBETIX- plus the version test and more, and .instalacao-incompleta must
  // not exist inside it.
  Check(Path.GetFileName(final).StartsWith("CYBETIX-test-") && File.ReadAllText(Path.Combine(final,Config.Root,"mhf.exe"))=="abc" && record.version==r.version && record.sha256==r.archiveSha256 && !File.Exists(Path.Combine(final,".instalacao-incompleta")),"instalação completa com mhf.exe");
  // A hash mismatch must throw yet keep the full 2048-byte partial in place.
  string kept=Path.Combine(shortBase,".cybetix-"+wrong.archiveSha256+".tar.part"); Reject(()=>Engine.Install(wrong,shortBase,false,CancellationToken.None,(a,b,c)=>{}),"SHA-256 incorreto recusado"); Check(File.Exists(kept) && new FileInfo(kept).Length==package.Length,"parcial preservado após SHA-256 incorreto"); }
  finally{ Environment.SetEnvironmentVariable("PUBLIC_DOWNLOADER_BOOTSTRAP",saved); listener.Stop(); if(Directory.Exists(shortBase)) Directory.Delete(shortBase,true); } }
 /// <summary>
 /// Each run gets its own folder under the executable's directory. A fresh 2048-bit key, not kept
 /// in a key container, signs the JSON. Flipping bit 0 of one byte in the data, and then in the
 /// signature, must each make VerifySignature throw; the data is flipped back first, so only the
 /// signature is bad in the second case.
 /// </summary>
 public static int Run(){ string temp=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-"+Guid.NewGuid().ToString("N")); try{ Directory.CreateDirectory(temp); byte[] json=Encoding.UTF8.GetBytes("{\"schema\":1}"); using(var rsa=new RSACryptoServiceProvider(2048)){rsa.PersistKeyInCsp=false; byte[] sig=rsa.SignData(json,CryptoConfig.MapNameToOID("SHA256")); string key=rsa.ToXmlString(false); Engine.VerifySignature(json,sig,key); Check(true,"assinatura correta"); json[1]^=1; Reject(()=>Engine.VerifySignature(json,sig,key),"manifesto corrompido"); json[1]^=1; sig[0]^=1; Reject(()=>Engine.VerifySignature(json,sig,key),"assinatura corrompida"); }
  Reject(()=>Engine.VerifySignature(json,new byte[256],"PUBLIC_KEY_XML_PLACEHOLDER"),"placeholder bloqueia");
  // The arguments are status, Content-Range, body length, bytes already held and total size. Here
  // the start 3 equals the bytes held, the end 9 is the total minus one, and 9-3+1 gives the
  // length 7, so true means resume.
  Check(Engine.ValidateRange(206,"bytes 3-9/10",7,3,10),"206 retoma");
  // 200 returns false, meaning start over from byte 0.
  Check(!Engine.ValidateRange(200,null,10,3,10),"200 reinicia");
  // Each case below changes one thing: start 2, end 8, total 11, length 6, unparsable text, then
  // status 416.
  Reject(()=>Engine.ValidateRange(206,"bytes 2-9/10",8,3,10),"range início incorreto");
  Reject(()=>Engine.ValidateRange(206,"bytes 3-8/10",6,3,10),"range final incorreto");
  Reject(()=>Engine.ValidateRange(206,"bytes 3-9/11",7,3,10),"range total incorreto");
  Reject(()=>Engine.ValidateRange(206,"bytes 3-9/10",6,3,10),"range length incorreto");
  Reject(()=>Engine.ValidateRange(206,"garbage",7,3,10),"range malformado");
  Reject(()=>Engine.ValidateRange(416,null,0,3,10),"416 recusado");
  // Each name must be refused: parent steps, a drive-colon segment, the device names NUL and aux
  // even with an extension or in lower case, a trailing dot or space, a backslash, a leading slash
  // and an empty segment.
  string[] paths={"../evil",Config.Root+"/../evil",Config.Root+"/C:evil",Config.Root+"/NUL.txt",Config.Root+"/aux.x",Config.Root+"/a.",Config.Root+"/a ",Config.Root+"\\evil","/"+Config.Root+"/evil",Config.Root+"//evil"}; foreach(string p in paths){string name=p; Reject(()=>Engine.SafeName(name,false,Config.Root),"path: "+name);} 
  Release r=Synthetic(); byte[] tar=Tar(Config.Root+"/cybetix.exe",48);
  // The same stream and entry list are reused. The second Extract into the filled folder, with
  // false, must throw because cybetix.exe is already there.
  using(var ms=new MemoryStream(tar)){ var entries=Engine.Scan(ms,r,CancellationToken.None); Check(entries.Count==1,"scan válido"); string dest=Path.Combine(temp,"install"); Directory.CreateDirectory(dest); Engine.Extract(ms,entries,dest,r,true,CancellationToken.None,(a,b,c)=>{}); Check(File.ReadAllText(Path.Combine(dest,Config.Root,"cybetix.exe"))=="abc","extração/releitura"); Reject(()=>Engine.Extract(ms,entries,dest,r,false,CancellationToken.None,(a,b,c)=>{}),"não sobrescrever"); }
  // Refused type flags: '1' hard link, '2' symlink, '3' character device, '6' FIFO, 'x' pax header
  // and 'L' GNU long name.
  foreach(byte t in new byte[]{49,50,51,54,(byte)'x',(byte)'L'}){byte type=t;Reject(()=>{using(var x=new MemoryStream(Tar(Config.Root+"/x",type)))Engine.Scan(x,r,CancellationToken.None);},"tipo especial recusado");}
  // Byte 10 lies inside the name field, so flipping it breaks the stored checksum. Each tamper is
  // undone afterwards so tar stays valid for the next case.
  tar[10]^=1;Reject(()=>{using(var x=new MemoryStream(tar))Engine.Scan(x,r,CancellationToken.None);},"checksum cabeçalho");tar[10]^=1;
  // Byte 1800 falls in the trailing zero blocks (1024-2047).
  tar[1800]=1;Reject(()=>{using(var x=new MemoryStream(tar))Engine.Scan(x,r,CancellationToken.None);},"cauda inválida");tar[1800]=0;
  // The first 1536 bytes keep the header, the data and only one of the two end blocks.
  Reject(()=>{using(var x=new MemoryStream(tar,0,1536))Engine.Scan(x,r,CancellationToken.None);},"TAR truncado");
  var source=new CancellationTokenSource();source.Cancel();
  // The token is already cancelled when Scan starts.
  Reject(()=>{using(var x=new MemoryStream(tar))Engine.Scan(x,r,source.Token);},"cancelamento");
  // The expected value is the standard SHA-256 of abc in lowercase hex.
  using(var h=new MemoryStream(Encoding.ASCII.GetBytes("abc"))) Check(Engine.Hash(h,3,CancellationToken.None,(a,b,c)=>{})=="ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad","hash conhecido");
  var rec=new LocalRecord{version="x",destination=temp,sha256="y"}; Check(Engine.Parse<LocalRecord>(Engine.Json(rec)).version=="x","registro JSON");
  // In order: resume with 206, restart with 200, then refuse a 206 whose range starts at 2.
  HttpCase(temp,206,false); HttpCase(temp,200,false); HttpCase(temp,206,true);
  ReleaseCases(temp);
  // Success writes the pass count, prints it, deletes the run folder and returns 0. On failure the
  // catch writes FAIL and the exception to the same file, returns 1 and leaves the run folder
  // behind.
  string result="PASS: "+passed+" verificações sintéticas. Nenhum arquivo de jogo baixado/executado.\r\n"; File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-results.txt"),result,Encoding.UTF8); Console.WriteLine(result); Directory.Delete(temp,true); return 0; }
  catch(Exception ex){ File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-results.txt"),"FAIL: "+ex.ToString(),Encoding.UTF8); return 1; } }
}
}
