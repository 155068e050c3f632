/*
 * Loads a tactical map from a prepared mission directory and draws it into a fixed panel. Load
 * checks each input file's SHA-256 against the manifest, parses the binary script into tables of
 * 16-bit rows, applies command data to actors, and derives the world bounds and starting zoom from
 * the points. It then reads terrain heights, sprites, palette and lookup tables from
 * config-listed, hash-checked resources, and builds the first command's route and squad layout.
 * Move changes Scale and pan, which Project, Terrain, GridLines and Render all read, and Timeline
 * limits how much of each layer Render shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace EarthSiege2.Resurrection {
 sealed class TacticalMap {
  /// <summary>
  /// Panel rectangle in screen pixels. Its centre is (438,180), the origin that Project, Terrain
  /// and GridLines all use.
  /// </summary>
  internal const int Left=291,Top=67,Width=294,Height=225;
  /// <summary>
  /// Raises the serializer's length limit so large manifest and config files can be read.
  /// </summary>
  static JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16000000};
  internal struct P{internal int X,Y,Z;internal P(int x,int y,int z){X=x;Y=y;Z=z;}}
  internal sealed class Sprite{internal int W,H;internal byte[] Pixels;}
  internal P[] Points;internal short[][] Actors,Hercs,Commands,Links,Groups,Paths;internal short[] Header;
  int[] cosine;byte[] atan,formations;int activePilots;
  internal int CX,CY,Scale,MaxScale,PanX,PanY,MinX,MaxX,MinY,MaxY,Zone,SelectedObjects;
  internal string Identity;string prepPath,manifestHash,scriptHash,playerHash,textHash;
  internal TacticalTimeline Timeline;
  internal int TextCount;
  internal int TerrainW,TerrainH,Shift;internal byte[] Heights;internal Sprite[] Icons,Arrows;
  internal Color[] Colors;
  internal List<int> Route=new List<int>();
  internal List<P> Squad=new List<P>();
  internal List<int> SquadKinds=new List<int>();
  static Dictionary<string,object> Read(string p){return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(p));}
  static Dictionary<string,object> Map(object v){return (Dictionary<string,object>)v;}
  static int I(object v){return Convert.ToInt32(v);}
  /// <summary>
  /// Lowercase hex with no dashes, the form the manifest's sha256 strings are compared against.
  /// </summary>
  internal static string Hash(string p){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(p))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// A config row names a file path and its expected hash. The bytes are returned only if the hash
  /// matches.
  /// </summary>
  static byte[] Verified(Dictionary<string,object> row){
   string path=(string)row["path"];if(Hash(path)!=(string)row["sha256"])throw new InvalidDataException("Map resource changed: "+Path.GetFileName(path));return File.ReadAllBytes(path);
  }
  /// <summary>
  /// Reads a 16-bit row count, then that many rows of size bytes each, stored as size/2 shorts. An
  /// odd size or a count outside 0–4096 is rejected.
  /// </summary>
  static short[][] Rows(BinaryReader r,int size){
   int count=r.ReadInt16();if(count<0||count>4096||size%2!=0)throw new InvalidDataException("Invalid map section");
   short[][] rows=new short[count][];
   for(int i=0;i<count;i++){rows[i]=new short[size/2];for(int j=0;j<size/2;j++)rows[i][j]=r.ReadInt16();}return rows;
  }
  /// <summary>
  /// Parses a section and throws the rows away, only to move the reader past it.
  /// </summary>
  static void Skip(BinaryReader r,int size){Rows(r,size);}
  internal static Sprite[] Dba(byte[] b){
   using(BinaryReader r=new BinaryReader(new MemoryStream(b))){
    // The second header field must equal the data length minus the 8 header bytes.
    if(r.ReadUInt32()!=0x280001U||r.ReadInt32()!=b.Length-8)throw new InvalidDataException("DBA header");
    int count=r.ReadInt16();r.ReadInt16();if(count<1||count>128)throw new InvalidDataException("DBA count");
    Sprite[] sprites=new Sprite[count];
    for(int s=0;s<count;s++){
     while(r.PeekChar()==0)r.ReadByte();
     if(r.ReadUInt32()!=0x28000eU)throw new InvalidDataException("DBM signature");
     int chunk=r.ReadInt32(),h=r.ReadInt16(),w=r.ReadInt16(),d=r.ReadInt16();r.ReadByte();int area=r.ReadInt32();r.ReadInt16();
     // The chunk length covers the 13 bytes read after it (height, width, depth, one byte, area,
     // one short) plus the pixels, so chunk must equal 13+area. Only 8-bit pixels are accepted.
     if(d!=8||w<1||h<1||w*h!=area||chunk!=13+area)throw new InvalidDataException("DBM extent");
     byte[] px=r.ReadBytes(area);if(px.Length!=area)throw new EndOfStreamException();
     sprites[s]=new Sprite{W=w,H=h,Pixels=px};
    }
    return sprites;
   }
  }
  internal static TacticalMap Load(string prep,string config){
   Dictionary<string,object> manifest=Read(Path.Combine(prep,"manifest.json")),files=Map(manifest["files"]);
   string scriptPath=Path.Combine(prep,"DATA","script.dat");
   // The script is hash-checked before any of it is parsed.
   if(Hash(scriptPath)!=(string)Map(files["DATA/script.dat"])["sha256"])throw new InvalidDataException("Sealed map input changed");
   TacticalMap m=new TacticalMap();
   // The directory name must equal the manifest's preparationId, which also forms the first half
   // of Identity.
   if(Path.GetFileName(prep)!=manifest["preparationId"].ToString())throw new InvalidDataException("Map preparation identity differs");
   m.prepPath=prep;
   m.manifestHash=Hash(Path.Combine(prep,"manifest.json"));
   m.scriptHash=Hash(scriptPath);
   m.playerHash=(string)Map(files["DATA/player.mec"])["sha256"];
   m.Identity=manifest["preparationId"]+":"+manifest["contentHash"];
   using(BinaryReader r=new BinaryReader(new MemoryStream(File.ReadAllBytes(scriptPath)))){
    // Header[1] later selects the terrain zone and Header[0] the palette.
    m.Header=new short[10];for(int i=0;i<10;i++)m.Header[i]=r.ReadInt16();
    int points=r.ReadInt16();if(points<1||points>4096)throw new InvalidDataException("Map point count");
    m.Points=new P[points];for(int i=0;i<points;i++)m.Points[i]=new P(r.ReadInt32(),r.ReadInt32(),r.ReadInt32());
    m.Groups=Rows(r,2);
    int paths=r.ReadInt16();if(paths<0||paths>4096)throw new InvalidDataException("Path count");m.Paths=new short[paths][];
    for(int i=0;i<paths;i++){int n=r.ReadInt16();if(n<1||n>4096)throw new InvalidDataException("Path extent");m.Paths[i]=new short[n];
     for(int j=0;j<n;j++)m.Paths[i][j]=r.ReadInt16();}
    // Sections are read strictly in file order. The skipped ones are parsed only to advance the
    // reader, so the sizes must match the layout.
    Skip(r,6);Skip(r,74);Skip(r,24);m.Hercs=Rows(r,134);Skip(r,92);
    m.Actors=Rows(r,52);m.Links=Rows(r,14);m.Commands=Rows(r,156);
   }
   // Only commands whose field 20 is 2 touch actors. Each of the 20 slots from index 25 that holds
   // an actor copies the command's state (77) and field 55 into the actor. The actor's point comes
   // from field 22, or else from the first point of path field 24.
   foreach(short[] command in m.Commands)for(int t=0;t<20;t++){int actor=command[25+t];
    if(actor>=0&&command[20]==2){
     if(actor>=m.Actors.Length)throw new InvalidDataException("Actor command reference");
     short[] a=m.Actors[actor];a[13]=command[77];a[14]=command[55];
     if(command[22]!=-1)a[1]=command[22];
     else if(command[24]!=-1)a[1]=m.Paths[command[24]][0];
    }
   }
   // Point index -1 means the actor has no position. Render skips such actors.
   foreach(short[] actor in m.Actors)if(actor[1]<-1||actor[1]>=m.Points.Length)throw new InvalidDataException("Actor point reference");
   // The bounds pad the point extent by 10000 world units on each side. CX,CY is their midpoint.
   m.MinX=m.Points.Min(p=>p.X)-10000;m.MaxX=m.Points.Max(p=>p.X)+10000;
   m.MinY=m.Points.Min(p=>p.Y)-10000;m.MaxY=m.Points.Max(p=>p.Y)+10000;
   m.CX=m.MinX+((m.MaxX-m.MinX)>>1);m.CY=m.MinY+((m.MaxY-m.MinY)>>1);
   // Picks the scale at which half the padded extent fits 147 px across or 112 px down, since
   // Project maps an offset dx to (dx<<7)/Scale. For example, a half-width of 1,470,000 gives
   // (1470000<<7)/147 = 1,280,000. This is also the furthest zoom-out allowed.
   m.MaxScale=m.Scale=Math.Max(((m.MaxX-m.MinX)>>1<<7)/147,((m.MaxY-m.MinY)>>1<<7)/112);
   if(m.Scale<=50000)throw new InvalidDataException("Unusable native framing");
   Dictionary<string,object> cfg=Read(config);m.Zone=m.Header[1];
   if(!Map(cfg["zones"]).TryGetValue(m.Zone.ToString(),out object zv))throw new InvalidDataException("Native terrain zone unavailable");
   Dictionary<string,object> zone=Map(zv);
   byte[] dat=Verified(Map(zone["dat"]));if(dat.Length!=16)throw new InvalidDataException("Unsupported zone metadata");
   m.Shift=BitConverter.ToInt32(dat,8);
   Sprite terrain=Dba(Verified(Map(zone["dba"])))[0];
   m.TerrainW=terrain.W;m.TerrainH=terrain.H;
   // Terrain dimensions must equal 2 raised to the first two zone metadata integers. The third is
   // the world-to-cell shift.
   if(m.TerrainW!=(1<<BitConverter.ToInt32(dat,0))||m.TerrainH!=(1<<BitConverter.ToInt32(dat,4))||m.Shift<1||m.Shift>24)throw new InvalidDataException("Terrain geometry");
   m.Heights=new byte[terrain.Pixels.Length];
   // Copies rows in reverse so that row 0 of Heights is the bottom row of the image. World Y then
   // grows with the row index.
   for(int y=0;y<terrain.H;y++)Buffer.BlockCopy(terrain.Pixels,y*terrain.W,m.Heights,(terrain.H-y-1)*terrain.W,terrain.W);
   m.Icons=Dba(Verified(Map(cfg["icons"])));
   m.Arrows=Dba(Verified(Map(cfg["arrows"])));
   byte[] pal=Verified(Map(Map(cfg["palettes"])[m.Header[0].ToString()]));
   if(BitConverter.ToUInt32(pal,0)!=0x28000FU||BitConverter.ToInt32(pal,8)!=256)throw new InvalidDataException("Map palette");
   // Each palette entry is 4 bytes from offset 12. Components are multiplied by four, so stored
   // 0–63 become 0–252.
   m.Colors=new Color[256];for(int i=0;i<256;i++)m.Colors[i]=Color.FromRgb((byte)(pal[12+i*4]*4),(byte)(pal[13+i*4]*4),(byte)(pal[14+i*4]*4));
   // These tables must be set before LoadRouteAndSquad, which uses them through Cos and Angle and
   // in the formation lookup.
   m.cosine=((System.Collections.IEnumerable)cfg["cosine"]).Cast<object>().Select(I).ToArray();
   m.atan=Convert.FromBase64String((string)cfg["atan"]);m.formations=Verified(Map(cfg["formations"]));
   string playerPath=Path.Combine(prep,"DATA","player.mec");
   if(Hash(playerPath)!=(string)Map(files["DATA/player.mec"])["sha256"])throw new InvalidDataException("Player map input changed");
   m.activePilots=BitConverter.ToInt16(File.ReadAllBytes(playerPath),2);
   string textPath=Path.Combine(prep,"DATA","MISSION.STR");m.textHash=(string)Map(files["DATA/MISSION.STR"])["sha256"];
   if(Hash(textPath)!=m.textHash)throw new InvalidDataException("Map text input changed");
   m.TextCount=BitConverter.ToInt16(File.ReadAllBytes(textPath),4);
   if(m.TextCount<0||m.TextCount>4096)throw new InvalidDataException("Native map text count");
   m.LoadRouteAndSquad();
   // Timeline is built last, after Route and Squad exist, because Render caps those layers by its
   // counters.
   m.Timeline=new TacticalTimeline(m,m.TextCount);
   return m;
  }
  /// <summary>
  /// Only the first command is used. Its link (field 45) gives a path, which becomes Route after
  /// each point index is checked.
  /// </summary>
  void LoadRouteAndSquad(){
   if(Commands.Length==0)return;short[] c=Commands[0];
   int link=c[45];
   if(link>=0&&link<Links.Length){int path=Links[link][3];if(path>=0&&path<Paths.Length)foreach(int point in Paths[path]){if(point<0||point>=Points.Length)throw new InvalidDataException("Route point reference");Route.Add(point);}}
   // The start point falls back in order: command field 22, then the first route point, then link
   // field 2, then the first point of the link's path. With no valid start, the squad stays empty.
   int start=c[22];if(start<0&&Route.Count>0)start=Route[0];
   if(start<0&&link>=0&&link<Links.Length){start=Links[link][2];if(start<0){int path=Links[link][3];if(path>=0&&path<Paths.Length)start=Paths[path][0];}}
   if(start<0||start>=Points.Length)return;
   int angle=0;
   // The heading comes from the command's group if one is set. Otherwise it is the direction of
   // the first route leg plus 0xC000, a three-quarter turn in the 65536-unit circle that Angle
   // returns.
   if(c[23]>=0){if(c[23]>=Groups.Length)throw new InvalidDataException("Heading group");angle=Groups[c[23]][0];}
   else if(Route.Count>=2){P a=Points[Route[0]],b=Points[Route[1]];angle=(short)(Angle(b.X-a.X,b.Y-a.Y)+0xC000);}
   // The formation table is a 16-bit count followed by 28-byte records. co and si are cosine and
   // sine, since shifting the angle back a quarter turn turns cosine into sine.
   if(link<0||link>=Links.Length)throw new InvalidDataException("Formation link unavailable");int formation=Links[link][1];if(formation<0||formation>=BitConverter.ToInt16(formations,0))throw new InvalidDataException("Native formation index");int co=Cos(angle),si=Cos((short)(angle-0x4000));
   for(int slot=0;slot<20;slot++){
    int actor=c[25+slot];if(actor>=0&&actor<Hercs.Length){
     P p=Points[start];
     // Each follower slot reads a 4-byte (x,y) offset, so 28 bytes hold slots 1–7. The offset is
     // rotated by the heading. Adding 0x2000 before shifting right by 14 rounds a value with 14
     // fractional bits.
     if(slot>0){if(slot>7)throw new InvalidDataException("Unproven large formation");int o=2+formation*28+(slot-1)*4;int rx=BitConverter.ToInt16(formations,o),ry=BitConverter.ToInt16(formations,o+2);p.X+=(short)((rx*co-ry*si+0x2000)>>14);p.Y+=(short)((rx*si+ry*co+0x2000)>>14);}
     // Sprite frame 3 marks actor 0 and frame 5 any other actor.
     Squad.Add(p);SquadKinds.Add(actor==0?3:5);
    }
   }
  }
  /// <summary>
  /// Maps a 16-bit angle to a table index n = |angle/16| rounded, from 0 to 2048. Indexes below
  /// 1024 read the table directly. The rest mirror it with a negated value, so angle 0x8000 gives
  /// -cosine[0].
  /// </summary>
  int Cos(int angle){int o=(short)angle;int n=Math.Abs((o>>4)+((o&8)!=0?1:0));return n<1024?cosine[n]:-cosine[2048-n];}
  /// <summary>
  /// Octant arctangent: the smaller/larger ratio scaled by 512 picks a correction from atan, then
  /// the result is reflected for steep, negative-x and negative-y cases. A full turn is 65536. For
  /// example, (1,0) gives 0 and (0,1) gives 0x4000.
  /// </summary>
  int Angle(int x,int y){long ax=Math.Abs((long)x),ay=Math.Abs((long)y);long d=ay==0?0:ay<=ax?((ay<<9)+(ax>>1))/ax:((ax<<9)+(ay>>1))/ay;if(d!=0)d=4*d+atan[d];if(ay>ax)d=4096-d;if(x<0)d=8192-d;if(y<0)d=16384-d;return (int)((d<<2)&0xFFFF);}          
  /// <summary>
  /// Recomputes the four input hashes so that a map used later fails if its prepared files were
  /// edited after Load.
  /// </summary>
  internal void ValidateInputs(){
   if(Hash(Path.Combine(prepPath,"manifest.json"))!=manifestHash||
      Hash(Path.Combine(prepPath,"DATA","script.dat"))!=scriptHash||
      Hash(Path.Combine(prepPath,"DATA","player.mec"))!=playerHash||
      Hash(Path.Combine(prepPath,"DATA","MISSION.STR"))!=textHash)throw new InvalidDataException("Map preparation changed after loading");
  }
  /// <summary>
  /// Points at or beyond the camera depth (Scale ≤ Z) cannot be projected. Screen Y is inverted.
  /// For example, with Scale 100000, Z 0 and a world offset of 50000, x = 438 +
  /// (50000&lt;&lt;7)/100000 = 502.
  /// </summary>
  internal Point Project(P p){int denom=Scale-p.Z;if(denom<=0)throw new InvalidDataException("Point behind map camera");return new Point(438+((p.X-CX-PanX)<<7)/denom,180-((p.Y-CY-PanY)<<7)/denom);}
  static bool Special(int t){return (t>=24&&t<=44)||t>=55;}
  /// <summary>
  /// Special kinds are shown only in state 1. Other kinds are shown in any nonzero state.
  /// </summary>
  internal static bool Admitted(int t,int s){return Special(t)?s==1:s!=0;}
  /// <summary>
  /// Returns the Icons index for a kind. The listed vehicle and ground kinds and the 45–54 and
  /// 55–64 ranges have their own frames. Other kinds fall back to 8 or 10.
  /// </summary>
  internal static int Frame(int t){int[] vehicle={4,5,6,8,9,10,11,13,14,16,18,19,20};int[] ground={26,28,29,30,32,33,34,35,37,39,40};
   if(vehicle.Contains(t))return 11;if(ground.Contains(t))return 9;if(t>=45&&t<=54)return 24;if(t>=55&&t<=64)return 25;return Special(t)?8:10;}
  /// <summary>
  /// The pan step grows linearly with zoom, from 5000 at Scale 50000 to about 100000 at MaxScale.
  /// </summary>
  internal int PanStep{get{return (((Scale-50000)>>8)*95000/(MaxScale-50000)<<8)+5000;}}
  internal void Move(string action){
   int x=CX+PanX,y=CY+PanY,s=Scale;
   // Zoom moves in steps of 50000 and stays between 50000 and MaxScale.
   if(action=="in"){if((s-50000)>=50000)Scale-=50000;}
   else if(action=="out"){if((s+50000)<=MaxScale)Scale+=50000;}
   else{
    int step=PanStep;if(action=="left")x-=step;else if(action=="right")x+=step;else if(action=="up")y+=step;else if(action=="down")y-=step;
    Clamp(ref x,ref y,s);
    // A pan is applied only if clamping left the moved coordinate unchanged. A step that would
    // cross the limit is refused entirely rather than shortened.
    if(action=="left"||action=="right"){if(x==CX+PanX+(action=="left"?-step:step))PanX=x-CX;}else if(y==CY+PanY+(action=="down"?-step:step))PanY=y-CY;
   }
  }
  void Clamp(ref int x,ref int y,int s){const int halfW=147,halfH=113;
   // Half of the panel's extent in world units at scale s. The view centre is kept within 100000
   // units outside the map bounds, minus this margin.
   int scaledW=halfW*s>>7,scaledH=halfH*s>>7;
   x=Math.Max(x,MinX-100000+scaledW);x=Math.Min(x,MaxX+100000-scaledW);
   y=Math.Max(y,MinY-100000+scaledH);y=Math.Min(y,MaxY+100000-scaledH);
  }
  internal BitmapSource SpriteImage(Sprite s){
   byte[] pix=new byte[s.Pixels.Length*4];
   // Palette index 0 becomes fully transparent. Every other index is opaque.
   for(int i=0;i<s.Pixels.Length;i++){Color c=Colors[s.Pixels[i]];pix[4*i]=c.B;pix[4*i+1]=c.G;pix[4*i+2]=c.R;pix[4*i+3]=(byte)(s.Pixels[i]==0?0:255);}
   BitmapSource img=BitmapSource.Create(s.W,s.H,96,96,PixelFormats.Bgra32,null,pix,s.W*4);img.Freeze();return img;
  }
  void Symbol(DrawingContext d,P p,int frame,int size,int nominal,int threshold,int color){
   Point c=Project(p);
   // target is the symbol's on-screen size in pixels. Below threshold, only a single pixel in the
   // given palette colour is drawn.
   int target=(size<<7)/Scale;
   if(target<threshold){
    d.DrawRectangle(new SolidColorBrush(Colors[color]),null,new Rect(c.X,c.Y,1,1));return;
   }
   Sprite s=Icons[frame];
   int w=s.W,h=s.H;
   // A sprite taller than target is squeezed into a target-sized square centred on the point.
   // Otherwise it keeps its size and is offset by half of nominal.
   if(s.H>target){w=h=target;}
   int o=(s.H>target?target>>1:nominal>>1);
   d.DrawImage(SpriteImage(s),new Rect(c.X-o,c.Y-o,w,h));
  }
  internal BitmapSource Terrain(){
   byte[] px=new byte[Width*Height*4];
   for(int y=0;y<Height;y++)for(int x=0;x<Width;x++){
    // Inverts Project at Z=0 for each panel pixel, then divides by 2^Shift to get fractional
    // terrain cell coordinates.
    double fx=CX+PanX+(double)(x+Left-438)*Scale/128,fy=CY+PanY-(double)(y+Top-180)*Scale/128;
    double gx=fx/(1<<Shift),gy=fy/(1<<Shift);int ix=(int)Math.Floor(gx),iy=(int)Math.Floor(gy);
    int v=0;if(ix>=0&&iy>=0&&ix+1<TerrainW&&iy+1<TerrainH){
     double tx=gx-ix,ty=gy-iy;
     // Heights are clamped to 127 and mapped onto palette indexes 209 to 234.
     Func<int,int,int> Native=(cx,cy)=>209+Math.Min(127,(int)Heights[cy*TerrainW+cx])/5;
     double a=Native(ix,iy),dd=Native(ix+1,iy),b=Native(ix,iy+1),c=Native(ix+1,iy+1);
     // Splits the cell along its diagonal and interpolates linearly within the triangle that holds
     // the point. Pixels outside the terrain use palette colour 0.
     v=(int)(tx>=ty?a+(dd-a)*tx+(c-dd)*ty:a+(b-a)*ty+(c-b)*tx);
    }
    Color col=Colors[v];int o=(y*Width+x)*4;px[o]=col.B;px[o+1]=col.G;px[o+2]=col.R;px[o+3]=255;
   }
   BitmapSource img=BitmapSource.Create(Width,Height,96,96,PixelFormats.Bgra32,null,px,Width*4);img.Freeze();return img;
  }
  internal List<int[]> GridLines(){
   // wx,wy are the screen offsets of world origin from the panel centre.
   int wx=(-CX-PanX<<7)/Scale,wy=-(-CY-PanY<<7)/Scale;
   // interval is, in 1/16 pixels, the screen size of 3,200,000 world units, so lines fall every
   // 200,000 units. For example, at Scale 100000 the interval is 4096, a 256-pixel step.
   int interval=Math.Abs((3200000-CX-PanX<<7)/Scale-wx);if(interval<=0)throw new InvalidDataException("Grid spacing");
   List<int[]> lines=new List<int[]>();
   // Each axis is drawn outward from the origin line in both directions while inside ±147 px
   // horizontally and ±113 px vertically.
   for(int i=0,x=wx;x<147;i++,x=wx+(i*interval>>4))if(x>=-147)lines.Add(new[]{x+438,Top,x+438,Top+Height+1});
   for(int i=-1,x=wx-(interval>>4);x>-147;i--,x=wx+(i*interval>>4))if(x<=147)lines.Add(new[]{x+438,Top,x+438,Top+Height+1});
   for(int i=0,y=wy;y<113;i++,y=wy+(i*interval>>4))if(y>=-113)lines.Add(new[]{Left,y+180,Left+Width,y+180});
   for(int i=-1,y=wy-(interval>>4);y>-113;i--,y=wy+(i*interval>>4))if(y<=113)lines.Add(new[]{Left,y+180,Left+Width,y+180});
   return lines;
  }
  internal DrawingVisual Render(){
   DrawingVisual v=new DrawingVisual();RenderOptions.SetEdgeMode(v,EdgeMode.Aliased);RenderOptions.SetBitmapScalingMode(v,BitmapScalingMode.NearestNeighbor);
   using(DrawingContext d=v.RenderOpen()){
    d.PushClip(new RectangleGeometry(new Rect(Left,Top,Width,Height)));
    // With terrain hidden by the timeline, the visual holds only the balanced clip and nothing is
    // drawn.
    if(Timeline!=null&&!Timeline.TerrainVisible){d.Pop();return v;}
    d.DrawImage(Terrain(),new Rect(Left,Top,Width,Height));
    Pen grid=new Pen(new SolidColorBrush(Colors[15]),1);
    // Without a timeline, every layer is drawn in full. With one, its counters cap how many grid
    // lines, route legs, numbers and squad members appear.
    foreach(var line in GridLines().Take(Timeline==null?int.MaxValue:Timeline.GridVisible))d.DrawLine(grid,new Point(line[0],line[1]),new Point(line[2],line[3]));
    Pen route=new Pen(new SolidColorBrush(Colors[14]),1);
    for(int i=1;i<Route.Count&&i<(Timeline==null?int.MaxValue:Timeline.RouteVisible);i++)d.DrawLine(route,Project(Points[Route[i-1]]),Project(Points[Route[i]]));
    SelectedObjects=0;
    foreach(short[] a in Actors){
     // Actors appear only once the grid is fully revealed. Kinds 45–64 switch to pixels below 5
     // px, frames 8 and 10 below 8 px, and others below 5 px. SelectedObjects counts the actors
     // drawn.
     if((Timeline==null||Timeline.GridVisible==int.MaxValue)&&a[1]>=0&&Admitted(a[0],a[13])){int t=a[0];int threshold=t>=45&&t<=64?5:(Frame(t)==10||Frame(t)==8?16:10);Symbol(d,Points[a[1]],Frame(t),50000,threshold,threshold==5?3:threshold/2,Special(t)?33:10);SelectedObjects++;}
    }
    // Route points 1 to 9 get number sprites Icons[14] to Icons[22], each in a 16×13 box offset 6
    // px from the point.
    for(int i=1;i<Route.Count&&i<=9&&i<=(Timeline==null?int.MaxValue:Timeline.NumbersVisible);i++){Point c=Project(Points[Route[i]]);d.DrawImage(SpriteImage(Icons[13+i]),new Rect(c.X-6,c.Y-6,16,13));}
    for(int i=0;i<Squad.Count&&i<(Timeline==null?int.MaxValue:Timeline.SquadVisible);i++)Symbol(d,Squad[i],SquadKinds[i],100000,10,5,33);
    d.Pop();
   }
   return v;
  }
 }
}
