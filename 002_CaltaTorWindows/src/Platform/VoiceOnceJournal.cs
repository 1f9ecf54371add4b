/*
 * Keeps a per-account outbox of one-time voice recordings in the vault, as an index list plus one
 * payload entry per draft. Stage stores the payload and then indexes it. Send marks the entry
 * attempted, hands it to the service, then confirms it and removes it along with its payload. The
 * gate lock covers each read-modify-write of the index, the dispatch semaphore lets one send run
 * at a time, and the lease is checked again before each index write.
 */
using System.Runtime.InteropServices;
using CaltaTor.Core;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Windows;

namespace CaltaTor.Windows.Platform;

public sealed class VoiceOnceJournal
{
    readonly VoiceOnceService service;
    readonly Accounts accounts;
    readonly IVault vault;
    readonly object gate = new();
    readonly SemaphoreSlim dispatch = new(1);
    public VoiceOnceJournal(VoiceOnceService service, Accounts accounts,IVault vault)
    { this.service=service;this.accounts=accounts;this.vault=vault; }

    static string Index(Lease lease)=>"voice-once-outbox-"+lease.Owner;
    static string Payload(VoiceOnceDraft draft)=>"voice-once-payload-"+draft.Owner+"-"+draft.Id;
    List<VoiceOncePending> Read(Lease lease)
    {
        accounts.Check(lease);
        var values=vault.Read<List<VoiceOncePending>>(Index(lease))??[];
        // Rejects a stored list that holds another owner's draft or more than the eight entries
        // Stage allows.
        if(values.Any(p=>p.Draft.Owner!=lease.Owner)||values.Count>8)
            throw new ClientException("Очередь одноразовых записей повреждена.");
        return values;
    }
    public List<VoiceOncePending> List(Lease lease)
    {
        lock(gate)
        {
            var values=Read(lease);
            // Confirmed entries are left by a Send that stopped between its two final writes;
            // their payloads are deleted and the trimmed list is saved.
            foreach(var completed in values.Where(p=>p.Confirmed))
                vault.Delete(Payload(completed.Draft));
            if(values.RemoveAll(p=>p.Confirmed)>0)
            {accounts.Check(lease);vault.Write(Index(lease),values);}
            return values;
        }
    }
    public VoiceOncePending Stage(Lease lease,string chat,OnceVoiceEncoded encoded,string reply,int ttl=0)
    {
        accounts.Check(lease);
        var draft=VoiceOnceService.CreateDraft(lease,chat,Guid.NewGuid().ToString(),encoded.Seconds,reply,ttl,encoded.Bytes);
        lock(gate)
        {
            // Monitor locks are reentrant, so a method already holding gate can still call List.
            var values=List(lease);
            // Caps the outbox at eight drafts and 64 MiB in total: with 60 MiB staged, a 5 MiB
            // draft is refused.
            if(values.Count>=8||values.Sum(p=>p.Draft.Size)+draft.Size>67108864L)
                throw new ClientException("Сначала завершите отправку сохранённых одноразовых записей.");
            var item=new VoiceOncePending(draft,false,false);
            // The payload is written before the index and is removed again if the index write
            // fails.
            vault.Write(Payload(draft),encoded.Bytes);
            try{accounts.Check(lease);values.Add(item);vault.Write(Index(lease),values);}
            catch{vault.Delete(Payload(draft));throw;}
            return item;
        }
    }
    public async Task<Message> Send(Lease lease,string id)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await dispatch.WaitAsync(lease.Token);
        byte[]? bytes=null;
        try
        {
            VoiceOncePending item;
            lock(gate)
            {
                var values=List(lease);var index=values.FindIndex(p=>p.Draft.Id==id);
                if(index<0)throw new ClientException("Черновик записи не найден.");
                item=values[index];
                bytes=vault.Read<byte[]>(Payload(item.Draft))??throw new ClientException("Запись черновика недоступна.");
                accounts.Check(lease);
                // Attempted is saved before the network call, so after a crash CancelUnsent
                // refuses a draft that may already have been sent.
                values[index]=item with{Attempted=true};
                vault.Write(Index(lease),values);
            }
            Message message;
            // item holds the state read before this call, so after a pre-publication rejection
            // Attempted is reset only for a draft not attempted earlier, and only if the entry is
            // unchanged and unconfirmed.
            try{message=await service.Send(lease,item.Draft,bytes);}
            catch(VoiceOncePrePublicationRejected) when(!item.Attempted)
            {
                lock(gate)
                {
                    accounts.Check(lease);
                    var current=Read(lease);var index=current.FindIndex(p=>p.Draft.Id==id);
                    if(index>=0&&current[index].Draft==item.Draft&&!current[index].Confirmed)
                    {current[index]=current[index] with{Attempted=false};vault.Write(Index(lease),current);}
                }
                throw;
            }
            lock(gate)
            {
                accounts.Check(lease);
                var current=Read(lease);var index=current.FindIndex(p=>p.Draft.Id==id);
                // If the draft was cancelled or replaced during the send, this throws instead of
                // returning the message.
                if(index<0||current[index].Draft!=item.Draft)
                    throw new ClientException("Черновик изменился до подтверждения.");
                // Confirmed is saved before the payload and entry are removed; if the process
                // stops in between, List completes the cleanup.
                current[index]=current[index] with{Confirmed=true};
                vault.Write(Index(lease),current);
                vault.Delete(Payload(item.Draft));current.RemoveAt(index);
                vault.Write(Index(lease),current);
            }
            return message;
        }
        finally
        {
            if(bytes!=null)CryptographicOperations.ZeroMemory(bytes);
            dispatch.Release();
        }
    }
    public void CancelUnsent(Lease lease,string id)
    {
        lock(gate)
        {
            // Single throws if the id is absent or repeated; attempted drafts are refused because
            // they may already have been sent.
            var values=List(lease);var item=values.Single(p=>p.Draft.Id==id);
            if(item.Attempted)throw new ClientException("Сначала проверьте результат отправки этой записи.");
            values.Remove(item);accounts.Check(lease);vault.Write(Index(lease),values);vault.Delete(Payload(item.Draft));
        }
    }
    /// <summary>
    /// Discards a draft even after a send was attempted, for when the user gives up on it; an
    /// absent id is ignored.
    /// </summary>
    public void Cancel(Lease lease,string id)
    {
        lock(gate)
        {
            var values=List(lease);var item=values.SingleOrDefault(p=>p.Draft.Id==id);
            if(item is null)return;
            values.Remove(item);accounts.Check(lease);vault.Write(Index(lease),values);vault.Delete(Payload(item.Draft));
        }
    }
}
