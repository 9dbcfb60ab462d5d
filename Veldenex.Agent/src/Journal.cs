/*
 * A device agent polls a management server and keeps its state in a journal. Queued reports, seen
 * command ids, a pending reboot and an in-flight operation all survive restarts. Each Tick reads
 * the journal and settles work left over from before. It sends up to ten queued reports, drops the
 * acknowledged ones, then validates and handles at most one command from the reply. A reboot or
 * operation is saved to the journal first, then announced with an "accepted" report. It starts
 * only after that report is acknowledged; any failure clears it and queues a failed report.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Veldenex.Agent;
public sealed class Journal
{ public PendingReboot? Pending {get;set;} public Dictionary<string,DateTimeOffset> Seen {get;set;}=new(); public List<Report> Reports {get;set;}=new(); public string BootIdentity {get;set;}=""; public int BootCount {get;set;} public PendingOperation? Operation {get;set;} }
public interface IJournal { Journal Read(); void Save(Journal value); }
public interface IManagementTransport { Task<Reply> Poll(Inventory inventory,IReadOnlyList<Report> reports,CancellationToken token); }
public sealed record Reply(string DeviceId,List<Report>? AcknowledgedReports,Command? Command);
/// <summary>
/// BootCount is the count when the reboot was accepted; a higher count seen later means the reboot
/// happened.
/// </summary>
public sealed record PendingReboot(string Id,int BootCount,DateTimeOffset ExpiresAt);
public static class Protocol
{ public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Skip}; public static Uri Server(string value){if(Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.IsDefaultPort&&uri.UserInfo==""&&uri.Query==""&&uri.Fragment==""&&uri.AbsolutePath=="/"&&new[]{"cloud.vendor.example","cloud.partner.example","staging.vendor.example"}.Contains(uri.Host))return uri;throw new InvalidDataException("Unapproved server");} public static void Validate(Command c,DateTimeOffset now){if(!Guid.TryParseExact(c.Id,"D",out _)||c.ExpiresAt<=now||c.ExpiresAt>now.AddSeconds(130)||(new[]{"sync_status","reboot"}.Contains(c.Type)==false&&!ManagedOperation.Supports(c.Type)))throw new InvalidDataException("Rejected command");} public static bool Acknowledged(Reply reply,Report r)=>reply.AcknowledgedReports?.Any(a=>a.Id==r.Id&&a.State==r.State)==true;
}
public sealed class CommandEngine
{ IJournal disk;IManagementTransport transport;string device;Action reboot;Func<DateTimeOffset> clock;bool recovered;IManagedOperations? operations;Task<OperationResult>? running;CancellationToken lifetime;
 public CommandEngine(IJournal disk,IManagementTransport transport,string deviceId,Action reboot,Func<DateTimeOffset> clock,IManagedOperations? operations=null,CancellationToken lifetime=default)=>(this.disk,this.transport,device,this.reboot,this.clock,this.operations,this.lifetime)=(disk,transport,deviceId,reboot,clock,operations,lifetime);
 /// <summary>
 /// Recovery runs once per engine. A pending reboot with BootCount 7 is reported succeeded if
 /// inventory shows 8, failed if 7. Without an operations object, an interrupted agent_update stays
 /// in the journal, while other operations are reported interrupted. A finished task's result
 /// counts only if ValidResult accepts it.
 /// </summary>
 public async Task Tick(Inventory inventory,CancellationToken token){var state=disk.Read(); if(!recovered&&state.Pending is{} pending){state.Reports.RemoveAll(r=>r.Id==pending.Id);state.Reports.Add(new(pending.Id,inventory.BootCount>pending.BootCount?"succeeded":"failed",inventory.BootCount>pending.BootCount?"boot_observed":"execution_failed"));state.Pending=null;disk.Save(state);} if(running is null&&state.Operation is {} op&&(operations?.Recover(op)??(op.Type=="agent_update"?null:new OperationResult(false,"windows_operation_interrupted")))is {} done){state.Reports.Add(new(op.Id,done.Succeeded?"succeeded":"failed",done.Detail));state.Operation=null;disk.Save(state);}recovered=true;if(running?.IsCompleted==true&&state.Operation is {} finished){OperationResult result;try{result=await running;}catch{result=new(false,"execution_failed");}var allowed=ManagedOperation.ValidResult(finished.Type,result);state.Reports.Add(new(finished.Id,allowed?"succeeded":"failed",allowed?result.Detail:"execution_failed"));state.Operation=null;running=null;disk.Save(state);}
 // Only the first ten reports are sent, and only those sent and acknowledged are removed. A device
 // id mismatch throws before anything is saved. Seen ids whose expiry is over a day old are
 // dropped.
 var sent=state.Reports.Take(10).ToArray(); var reply=await transport.Poll(inventory,sent,token); if(reply.DeviceId!=device)throw new InvalidDataException("Device identity mismatch"); state.Reports.RemoveAll(r=>sent.Contains(r)&&Protocol.Acknowledged(reply,r)); foreach(var id in state.Seen.Where(p=>p.Value<clock().AddDays(-1)).Select(p=>p.Key).ToArray())state.Seen.Remove(id); disk.Save(state);
 // A repeated id is ignored after validation; new commands throw once 4096 ids are seen or ten
 // reports are queued.
 if(reply.Command is not {} c)return; Protocol.Validate(c,clock()); if(state.Seen.ContainsKey(c.Id))return; if(state.Seen.Count>=4096|| state.Reports.Count>=10)throw new InvalidDataException("Journal capacity reached"); state.Seen.Add(c.Id,c.ExpiresAt);
 if(c.Type=="sync_status"){state.Reports.Add(new(c.Id,"succeeded","status_reported"));disk.Save(state);return;} if(!inventory.ServiceManaged||state.Operation is not null){state.Reports.Add(new(c.Id,"failed","execution_failed"));disk.Save(state);return;}
 // The journal entry is written before the accepted poll, so a crash leaves it for recovery.
 // Execution uses the engine lifetime token, not the tick token. A reboot likewise runs only after
 // an in-time acknowledgement.
 if(ManagedOperation.Supports(c.Type)){if(operations is null){state.Reports.Add(new(c.Id,"failed","execution_failed"));disk.Save(state);return;}state.Operation=new(c.Id,c.Type);disk.Save(state);try{var accepted=new Report(c.Id,"accepted",c.Type=="agent_update"?"agent_update_started":c.Type.StartsWith("player_",StringComparison.Ordinal)?"player_control_started":"windows_operation_started");var ack=await transport.Poll(inventory,new[]{accepted},token);if(ack.DeviceId!=device||!Protocol.Acknowledged(ack,accepted)||clock()>=c.ExpiresAt)throw new InvalidDataException("Operation not acknowledged");token.ThrowIfCancellationRequested();lifetime.ThrowIfCancellationRequested();running=operations.Execute(c,lifetime);}catch{state.Operation=null;state.Reports.Add(new(c.Id,"failed","execution_failed"));disk.Save(state);throw;}return;}state.Pending=new(c.Id,inventory.BootCount,c.ExpiresAt);disk.Save(state); try{var accepted=new Report(c.Id,"accepted","reboot_requested");var ack=await transport.Poll(inventory,new[]{accepted},token); if(ack.DeviceId!=device||!Protocol.Acknowledged(ack,accepted)||clock()>=c.ExpiresAt)throw new InvalidDataException("Reboot not acknowledged");token.ThrowIfCancellationRequested();reboot();}catch{state.Pending=null;state.Reports.Add(new(c.Id,"failed","execution_failed"));disk.Save(state);throw;}
 }
}
