/*
 * Polls the server for the current file-transfer job and moves one file between this machine and
 * the remote side, in either direction, in chunks of at most 262144 bytes. Each Tick runs at most
 * one poll and then prepares a new job, handles one chunk, or ends the job and clears local state.
 * Calls made once a job is active go through Call, which rechecks session permission and
 * cancellation before and after the request. Received bytes go to a hidden part file that is moved
 * into place only after its SHA-256 matches. Any failure marks the job rejected, asks the server
 * to cancel it and clears state.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

class FileAgent
{
    readonly System.Windows.Forms.Form owner;
    /// <summary>
    /// post sends a route and body and returns the reply text, allowed says whether a session may
    /// still transfer, and message shows status to the user.
    /// </summary>
    readonly Func<string,RequestData,string> post;readonly Func<string,bool> allowed;readonly Action<string> message;
    /// <summary>
    /// Stays true for the whole of Tick, so overlapping calls return at once and Cancel leaves
    /// Cleanup to the running Tick.
    /// </summary>
    bool busy;
    /// <summary>
    /// rejected keeps the id of the last failed job, so a poll that returns it again only repeats
    /// the cancel request.
    /// </summary>
    string id,rejected,session,direction,target,temporary;
    /// <summary>
    /// existed, oldLength and oldTime record the destination before receiving, so CommitFile can
    /// refuse to overwrite it if it changed meanwhile; written counts bytes stored in order.
    /// </summary>
    bool existed;long oldLength,written;DateTime oldTime,nextPoll=DateTime.MinValue;FileStream stream;
    System.Threading.CancellationTokenSource cancellation;
    public FileAgent(System.Windows.Forms.Form owner,Func<string,RequestData,string> post,Func<string,bool> allowed,Action<string> message){this.owner=owner;this.post=post;this.allowed=allowed;this.message=message;}
/// <summary>
/// While a Tick is awaiting, the token makes its next Check throw, and its catch or finally block
/// does the Cleanup.
/// </summary>
public void Cancel(){
if(cancellation!=null)cancellation.Cancel();
if(!busy)Cleanup();
}
/// <summary>
/// temporary is nulled after a successful commit, so this delete only removes part files that never
/// reached the destination.
/// </summary>
void Cleanup(){
if(stream!=null){try{stream.Dispose();}catch{}stream=null;}
if(temporary!=null){try{File.Delete(temporary);}catch{}temporary=null;}
if(cancellation!=null){cancellation.Dispose();cancellation=null;}id=null;target=null;written=0;
}
/// <summary>
/// A null token means no job is active, so calls are refused then as well; the exception is
/// reported as a user cancellation.
/// </summary>
void Check(){
if(!allowed(session)||cancellation==null||cancellation.IsCancellationRequested)throw new OperationCanceledException();
}
async Task<string> Call(string route,RequestData body){
string reply;
Check();body.Session=session;body.Transfer=id;
reply=await Task.Run(()=>post(route,body));
Check();return reply;
}
/// <summary>
/// Gives 64 lowercase hex characters with the dashes removed.
/// </summary>
static string Hash(byte[] bytes){
using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
}
async Task<string> StreamHash(){
// ComputeHash reads from the current position to the end, so the stream is rewound first.
Check();stream.Position=0;
string hash=await Task.Run(()=>{using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();});
Check();return hash;
}
public async Task Tick(string activeSession){
// nextPoll delays polling by 750 ms only after a poll finds no active job.
if(busy||!allowed(activeSession)||DateTime.UtcNow<nextPoll)return;
busy=true;string json=null;FileJob job;
try{
json=await Task.Run(()=>post("/agent/file/poll",new RequestData{Session=activeSession}));
if(!allowed(activeSession)){Cleanup();return;}
job=Codec.Json.Deserialize<FileInfoReply>(json).transfer;
if(job==null||(job.State!="pendent"&&job.State!="transferint"&&job.State!="verificant")){if(job!=null&&job.State=="completada")message("Transferència completada i verificada.");nextPoll=DateTime.UtcNow.AddMilliseconds(750);Cleanup();return;}
if(job.Id==rejected){try{await Task.Run(()=>post("/agent/file/cancel",new RequestData{Session=activeSession,Transfer=job.Id}));}catch{}return;}
if(id!=job.Id){
Cleanup();session=activeSession;id=job.Id;direction=job.Direction;cancellation=new System.Threading.CancellationTokenSource();
// Only a job still pending can be set up here; one already under way elsewhere cannot be resumed.
if(job.State!="pendent")throw new IOException("La transferencia necessita una peticio nova");
Check();
if(direction=="to-client"){
if(!string.IsNullOrEmpty(job.Path))target=FileBrowser.LocalPath(job.Path);
else{using(System.Windows.Forms.SaveFileDialog save=new System.Windows.Forms.SaveFileDialog{Title="IXVILIA · On vols desar el fitxer que t’envia el tècnic?",FileName=job.Name,Filter="Tots els fitxers|*.*",OverwritePrompt=true,AddExtension=false}){
// The owner window is restored and activated so the dialog appears in front.
owner.Show();owner.WindowState=System.Windows.Forms.FormWindowState.Normal;owner.Activate();
if(save.ShowDialog(owner)!=System.Windows.Forms.DialogResult.OK)throw new OperationCanceledException();
Check();target=Path.GetFullPath(save.FileName);}}
existed=File.Exists(target);if(existed){FileInfo old=new FileInfo(target);oldLength=old.Length;oldTime=old.LastWriteTimeUtc;}
// The part file sits in the target's directory so File.Replace or File.Move stays on one volume;
// CreateNew fails instead of reusing an existing file.
temporary=Path.Combine(Path.GetDirectoryName(target),"."+Guid.NewGuid().ToString("N")+".ixvilia-part");
stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,true);
await Call("/agent/file/ready",new RequestData());
}else if(direction=="from-client"){
if(!string.IsNullOrEmpty(job.Path))target=FileBrowser.LocalPath(job.Path);
else{using(System.Windows.Forms.OpenFileDialog open=new System.Windows.Forms.OpenFileDialog{Title="IXVILIA · Tria el fitxer que vols enviar al tècnic",Filter="Tots els fitxers|*.*",CheckFileExists=true,Multiselect=false}){
owner.Show();owner.WindowState=System.Windows.Forms.FormWindowState.Normal;owner.Activate();
if(open.ShowDialog(owner)!=System.Windows.Forms.DialogResult.OK)throw new OperationCanceledException();
Check();target=open.FileName;}}
// Other processes may read but not write the file while it is hashed and sent.
stream=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
// 64*1024*1024 is 67108864 bytes.
if(stream.Length>64*1024*1024)throw new IOException("Limit de la prova: 64 MB");
string fileHash=await StreamHash();
stream.Position=0;
await Call("/agent/file/ready",new RequestData{Name=Path.GetFileName(target),Length=stream.Length,Sha256=fileHash});
}else throw new IOException("Direccio no valida");
message("Transferència preparada. Pots tallar-la amb el botó de sessió.");
}else{
Check();
// With written at 262144, a chunk at offset 0 and length 262144 is a repeat and only
// re-acknowledged, while one at offset 262144 is appended.
if(direction=="to-client"&&job.State=="transferint"){if(job.Data!=null){byte[] chunk=Convert.FromBase64String(job.Data);
if(chunk.Length<1||chunk.Length>262144||Hash(chunk)!=job.ChunkHash||job.ChunkOffset>written||job.ChunkOffset+chunk.Length>job.Length)throw new IOException("Bloc de fitxer incorrecte");
if(job.ChunkOffset==written){stream.Position=written;await stream.WriteAsync(chunk,0,chunk.Length,cancellation.Token);Check();written+=chunk.Length;}
else if(job.ChunkOffset+chunk.Length!=written)throw new IOException("Bloc fora d ordre");
// The acknowledgement carries the new contiguous byte count.
await Call("/agent/file/ack",new RequestData{Offset=written,Sha256=job.ChunkHash});}
message("Rebent fitxer: "+written+" / "+job.Length+" bytes");
if(written==job.Length){await stream.FlushAsync(cancellation.Token);Check();string hash=await StreamHash();if(hash!=job.Sha256)throw new IOException("SHA256 final incorrecte");
// The stream is closed before CommitFile moves the part file, and temporary is cleared so Cleanup
// does not delete the delivered file.
await Call("/agent/file/commit",new RequestData{Sha256=hash});Check();stream.Dispose();stream=null;CommitFile(temporary,target,existed,oldLength,oldTime);temporary=null;
await Call("/agent/file/complete",new RequestData{Sha256=hash});message("Fitxer rebut i desat correctament.");Cleanup();}
}else if(direction=="from-client"&&job.State=="transferint"){
message("Enviant fitxer: "+job.Position+" / "+job.Length+" bytes");
// A chunk is sent only when the server holds none; with length 300000 and position 262144 it is
// 37856 bytes.
if(!job.HasChunk&&job.Position<job.Length){stream.Position=job.Position;byte[] chunk=new byte[(int)Math.Min(262144,job.Length-job.Position)];int offset=0;
// ReadAsync may return fewer bytes than asked, so reading repeats until the buffer is full.
while(offset<chunk.Length){int read=await stream.ReadAsync(chunk,offset,chunk.Length-offset,cancellation.Token);if(read==0)throw new EndOfStreamException();offset+=read;}
Check();
await Call("/agent/file/push",new RequestData{Offset=job.Position,Data=Convert.ToBase64String(chunk),Sha256=Hash(chunk)});}
}
}
}catch(Exception error){
// The id is copied before Cleanup clears it.
string failedId=id;rejected=failedId;message(error is OperationCanceledException?"Transferència cancel·lada.":"Transferència aturada: "+error.Message);
if(failedId!=null&&allowed(activeSession))Task.Run(()=>{try{post("/agent/file/cancel",new RequestData{Session=activeSession,Transfer=failedId});}catch{}});
Cleanup();
}finally{busy=false;if(!allowed(activeSession)||(cancellation!=null&&cancellation.IsCancellationRequested))Cleanup();}
}
/// <summary>
/// An existing destination is replaced only if its length and write time still match the snapshot;
/// otherwise File.Move creates it.
/// </summary>
public static void CommitFile(string part,string destination,bool existed,long previousLength,DateTime previousTime){
if(existed){FileInfo actual=new FileInfo(destination);if(!actual.Exists||actual.Length!=previousLength||actual.LastWriteTimeUtc!=previousTime)throw new IOException("El fitxer de desti ha canviat; no se sobreescriu");
File.Replace(part,destination,null);}else File.Move(part,destination);
}
}
