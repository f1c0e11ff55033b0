/*
 * Recovers deleted files from a raw volume by reading the file system's own directory metadata,
 * dispatching NTFS volumes to NtfsScanner and handling FAT12/16/32 and exFAT here. Both local
 * scanners read the boot sector, walk directories breadth-first from the root, and use a visited
 * set so that looping cluster chains cannot repeat. Deleted entries are followed through the
 * allocation table into byte runs. Results are produced lazily, so nothing is read until the
 * sequence is enumerated, and cancellation ends enumeration between directories.
 */
using System.Buffers.Binary; using System.IO; using System.Text;
namespace Undelete4Free;
public static class FileSystemScanner{
 /// <summary>
 /// The format is compared case-insensitively, and resumeRecord only reaches the NTFS path. An
 /// unrecognised format yields an empty sequence.
 /// </summary>
 public static IEnumerable<FoundFile> ScanDeleted(RawVolume v,string format,IProgress<ScanProgress>? progress,CancellationToken ct,long resumeRecord=5){
  if(format.Equals("NTFS",StringComparison.OrdinalIgnoreCase)){foreach(var f in NtfsScanner.ScanDeleted(v,progress,ct,resumeRecord))yield return f;}
  else if(format.StartsWith("FAT",StringComparison.OrdinalIgnoreCase)){foreach(var f in ScanFat(v,progress,ct))yield return f;}
  else if(format.Equals("exFAT",StringComparison.OrdinalIgnoreCase)){foreach(var f in ScanExFat(v,progress,ct))yield return f;}
 }
 private static IEnumerable<FoundFile> ScanExFat(RawVolume v,IProgress<ScanProgress>? progress,CancellationToken ct){
  var boot=new byte[512]; if(v.Read(0,boot,boot.Length)<120 || Encoding.ASCII.GetString(boot,3,8)!="EXFAT   ") yield break;
  // Shifts are limited to sectors of 512 to 4096 bytes and clusters of at most 2^25 bytes. For
  // example, shifts 9 and 3 give 512-byte sectors and 4096-byte clusters.
  if(boot[108]<9 || boot[108]>12 || boot[109]>25-boot[108]) yield break;
  int bps=1<<boot[108], spc=1<<boot[109]; long clusterBytes=(long)bps*spc;
  long fatOffsetBytes=(long)BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(80,4))*bps;uint heapStart=BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(88,4));
  uint clusterCount=BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(92,4));
  // The exFAT root lives in an FAT chain, not at a spec offset: read it like any other directory.
  uint root=BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(96,4));
  var dirs=new Queue<(uint Cluster,string Path)>(); dirs.Enqueue((root,"\\")); var visited=new HashSet<uint>();
  while(dirs.Count>0){
   if(ct.IsCancellationRequested) yield break; var cur=dirs.Dequeue();
   // Valid cluster numbers run from 2 to clusterCount+1. The visited check also drops directories
   // already read.
   if(cur.Cluster<2 || cur.Cluster>clusterCount+1 || !visited.Add(cur.Cluster)) continue;
   // A directory chain is capped at 100000 clusters and stops on a failed read or on a free or
   // unreadable FAT entry.
   var chainData=new MemoryStream();uint c=cur.Cluster;for(int n=0;c>=2 && !IsExFatEnd(c) && n++<100000;c=ReadExFat(c)){var d=new byte[(int)clusterBytes];if(v.Read(Off(c),d,d.Length)<=0)break;chainData.Write(d);var next=ReadExFat(c);if(next==0||next==uint.MaxValue)break;}
   var dir=chainData.ToArray();

   for(int p=0;p+32<=dir.Length;){
    // The low seven bits 0x05 mark a file entry, and the 0x80 bit marks it as in use. The entry
    // set needs at least a stream entry and one name entry, all inside the buffer.
    byte type=dir[p]; if((type&0x7F)!=0x05){p+=32;continue;} bool inUse=(type&0x80)!=0; int sec=dir[p+1]; if(sec<2 || p+(sec+1)*32>dir.Length){p+=32;continue;}
    int so=p+32; if((dir[so]&0x7F)!=0x40){p+=32;continue;} bool noChain=(dir[so+1]&2)!=0; int nameLen=dir[so+3]; long size=(long)BinaryPrimitives.ReadUInt64LittleEndian(dir.AsSpan(so+24,8)); uint first=BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(so+20,4));
    // Each name entry holds 15 UTF-16 characters. Reading stops once nameLen characters have been
    // collected.
    var sb=new StringBuilder(); for(int e=2;e<=sec && sb.Length<nameLen;e++){int offset=p+e*32;if((dir[offset]&0x7F)==0x41)for(int i=0;i<15 && sb.Length<nameLen;i++){ushort ch=BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(offset+2+i*2,2));if(ch!=0)sb.Append((char)ch);}}
    var name=Sanitize(sb.ToString()); bool isDir=(dir[p+4]&0x10)!=0; p+=(sec+1)*32;
    // Only live directories are descended, so files inside deleted directories are never reached.
    if(inUse && isDir && first>=2)dirs.Enqueue((first,cur.Path+name+"\\"));
    if(inUse || isDir || size<=0 || first<2) continue;
    var runs=new List<DataRun>();long remaining=size;uint cl=first;int iter=0;
    // With the no-chain flag set, clusters are taken as contiguous. Otherwise the FAT is followed
    // until the size is covered or the chain breaks.
    while(remaining>0 && cl>=2 && iter++<100000){long n=Math.Min(remaining,clusterBytes);runs.Add(new(Off(cl),n));remaining-=n;if(remaining<=0)break;if(noChain)cl++;else{uint next=ReadExFat(cl);if(next==0||next==uint.MaxValue||IsExFatEnd(next))break;cl=next;}}
    // Files whose chain ends before covering their full size are dropped.
    if(remaining!=0) continue;
    yield return new FoundFile(runs[0].Offset,size,Path.GetExtension(name).TrimStart('.').ToLowerInvariant(),name,L.T("ChanceGood"),cur.Path,runs,RecoverySource.RecentMetadata,IntegrityState.Unknown);
   }
   // Directories visited are reported as both done and total, so this shows a count, not a
   // fraction.
   progress?.Report(new ScanProgress(visited.Count,Math.Max(visited.Count,1),0,L.T("RecentPhase")));
  }
  // Worked example: with heapStart=2048, spc=8, bps=512, cluster 5 maps to (2048+3*8)*512 =
  // 1,060,864 bytes.
  long Off(uint c) => (heapStart+(c-2)*(long)spc)*(long)bps;
  // A short read returns uint.MaxValue, which callers treat as the end of the chain.
  uint ReadExFat(uint n){var b=new byte[4];if(v.Read(fatOffsetBytes+n*4L,b,4)<4)return uint.MaxValue;return BinaryPrimitives.ReadUInt32LittleEndian(b);}
  static bool IsExFatEnd(uint n)=>n>=0xFFFFFFF8;
 }

 /// <summary>
 /// A long-name entry carries 13 UTF-16 characters at these offsets. Reading stops at a 0
 /// terminator or 0xFFFF padding.
 /// </summary>
 private static string ReadLfn(byte[] d,int p){int[]offsets={1,3,5,7,9,14,16,18,20,22,24,28,30};var sb=new StringBuilder();
  foreach(int i in offsets){ushort ch=BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p+i,2));if(ch==0||ch==0xFFFF)break;sb.Append((char)ch);}
  return sb.ToString();}
 /// <summary>
 /// A deleted entry's first name byte has been overwritten, so it is shown as '_'.
 /// </summary>
 private static string ReadShort(byte[] d,int p,bool deleted){var name=Encoding.ASCII.GetString(d,p,8).Trim();var ext=Encoding.ASCII.GetString(d,p+8,3).Trim();if(deleted&&name.Length>0)name="_"+name[1..];return string.IsNullOrEmpty(ext)?name:name+"."+ext;}
 /// <summary>
 /// Invalid characters become '_'. A blank result falls back to "deleted_file".
 /// </summary>
 private static string Sanitize(string name){foreach(char c in Path.GetInvalidFileNameChars())name=name.Replace(c,'_');return string.IsNullOrWhiteSpace(name)?"deleted_file":name;}
 // ================================================================= FAT12/16/32
 private static IEnumerable<FoundFile> ScanFat(RawVolume v,IProgress<ScanProgress>? progress,CancellationToken ct){
  var boot=new byte[512]; if(v.Read(0,boot,boot.Length)<90) yield break;
  int bps=BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11,2)), spc=boot[13], reserved=BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14,2)), fats=boot[16];
  uint rootEnt=BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(17,2)), total16=BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(19,2)), total32=BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32,4));
  uint fatSz=BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(22,2)); if(fatSz==0)fatSz=BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(36,4)); uint total=total16!=0?total16:total32;
  if(bps<512||spc==0||fatSz==0)yield break;
  long rootDirSectors=((long)rootEnt*32+bps-1)/bps, firstData=reserved+fats*(long)fatSz+rootDirSectors;
  // Worked example: 3000 data clusters gives FAT12, and 70000 gives FAT32.
  long dataClusters=(total-firstData)/spc; int fatType=dataClusters<4085?12:dataClusters<65525?16:32;
  uint rootCluster=fatType==32?BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(44,4)):0;
  long fatOffset=(long)reserved*bps; long clusterBytes=(long)bps*spc;
  var dirs=new Queue<(uint Cluster,string Path)>();
  if(fatType==32) dirs.Enqueue((rootCluster,"\\"));
  var visited=new HashSet<uint>();
  // FAT12/16 have a fixed-size root directory (a byte range right after the FATs).
  long rootDirOffset=(reserved+fats*fatSz)*bps;
  long bytesDone=0;
  foreach(var (data,dirPath) in ReadDirectories()){
   if(ct.IsCancellationRequested) yield break;
   var lfn=new List<string>();
   // A zero first byte is skipped rather than ending the directory, and any pending long-name
   // parts are discarded.
   for(int p=0;p+32<=data.Length;p+=32){ byte first=data[p]; if(first==0){lfn.Clear();continue;} byte attr=data[p+11];
    if(attr==0x0F){ lfn.Add(ReadLfn(data,p));continue; }
    bool deleted=first==0xE5; string name;
    // Long-name parts sit before their short entry in reverse order, hence the reversal.
    if(lfn.Count>0){lfn.Reverse();name=string.Concat(lfn);}else name=ReadShort(data,p,deleted);
    lfn.Clear(); if(string.IsNullOrWhiteSpace(name))continue;
    // The high 16 bits of the start cluster exist only on FAT32.
    uint cluster=fatType==32?BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p+20,2)):0u; cluster=(cluster<<16)|BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p+26,2));
    uint size=BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p+28,4)); bool isDir=(attr&0x10)!=0;
    // "." and ".." are excluded because they point back to directories already queued.
    if(!deleted&&isDir&&name!="."&&name!=".."&&cluster>=2)dirs.Enqueue((cluster,dirPath+name+"\\"));
    if(!deleted||isDir||size==0||cluster<2)continue;
    var runs=new List<DataRun>();long remaining=size;uint cl=cluster;int iter=0;bool guessed=false;
    // A zero or unreadable FAT entry means the chain is unknown. The scan then assumes the next
    // cluster follows and marks the result as guessed.
    while(remaining>0&&cl>=2&&!IsFatEnd(cl)&&iter++<100000){long n=Math.Min(remaining,clusterBytes);runs.Add(new(Off(cl),n));remaining-=n;if(remaining<=0)break;uint next=ReadFat(cl);if(next==0||next==0xFFFFFFFF){guessed=true;cl++;}else cl=next;}
    if(remaining!=0)continue;var safeName=Sanitize(name);
    yield return new FoundFile(runs[0].Offset,size,Path.GetExtension(safeName).TrimStart('.').ToLowerInvariant(),safeName,guessed?L.T("ChanceUncertain"):L.T("ChanceGood"),dirPath,runs,RecoverySource.RecentMetadata,guessed?IntegrityState.Uncertain:IntegrityState.Unknown);
   }
   // Progress counts directory bytes read, reported as both done and total.
   bytesDone+=data.Length;
   progress?.Report(new ScanProgress(bytesDone,Math.Max(bytesDone,1),0,L.T("RecentPhase")));
  }
  IEnumerable<(byte[] Data,string Path)> ReadDirectories(){
   // The FAT12/16 root is a fixed byte range read before any queued cluster directories. The FAT32
   // root was queued as a cluster instead.
   if(fatType!=32){var rootData=new byte[checked((int)(rootDirSectors*bps))];if(v.Read(rootDirOffset,rootData,rootData.Length)>0)yield return (rootData,"\\");}
   while(dirs.Count>0){
    var cur=dirs.Dequeue();if(cur.Cluster<2||!visited.Add(cur.Cluster))continue;
    var chainData=new MemoryStream();uint c=cur.Cluster;for(int n=0;c>=2&&!IsFatEnd(c)&&n++<100000;c=ReadFat(c)){var d=new byte[checked((int)clusterBytes)];if(v.Read(Off(c),d,d.Length)<=0)break;chainData.Write(d);var next=ReadFat(c);if(next==0||next==0xFFFFFFFF)break;}
    yield return (chainData.ToArray(),cur.Path);
   }
  }
  // FAT12 entries take 1.5 bytes. For n=3, the read starts at byte 4 and the odd entry takes the
  // high 12 bits. For n=2, it starts at byte 3 and takes the low 12 bits.
  uint ReadFat(uint n){long o=fatType==32?fatOffset+n*4L:fatType==16?fatOffset+n*2L:fatOffset+n+n/2;var b=new byte[4];int got=v.Read(o,b,4);if(got<2)return uint.MaxValue;if(fatType==32)return BinaryPrimitives.ReadUInt32LittleEndian(b)&0x0FFFFFFF;
   if(fatType==16)return BinaryPrimitives.ReadUInt16LittleEndian(b);ushort w=BinaryPrimitives.ReadUInt16LittleEndian(b);return((n&1)!=0)?(uint)(w>>4):(uint)(w&0xFFF);}
  // firstData is in sectors. Worked example: with firstData=600, spc=4, bps=512, cluster 10 maps
  // to (600+32)*512 = 323,584 bytes.
  long Off(uint c)=>(firstData+(c-2L)*spc)*bps;
  // End-of-chain thresholds match each entry width: 28-bit, 16-bit or 12-bit.
  bool IsFatEnd(uint c)=>fatType==32?c>=0x0FFFFFF8:fatType==16?c>=0xFFF8:c>=0xFF8;
 }}
