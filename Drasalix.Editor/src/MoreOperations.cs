/*
 * Publication-editing operations: page resizing, picture replacement and cropping, table
 * insertion, bullet toggling, and align/distribute. Each change to the document runs inside a
 * named d.Edit step. For page setup, that same step also covers the master-page rescale and an
 * optional caller callback. ReplacePicture reads the file and registers the resource before its
 * edit step. The file also holds the records describing paper sizes, label sheets and print
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasalix.Core.Ir;
namespace Drasalix.Editor;
///Page size, replace-picture, table insert, and list formatting additions.
public static class MoreOperations
{
 /// <summary>
 /// MinPage doubles as the bullet hanging indent in ToggleBullets.
 /// </summary>
 public const long MinPage=228_600, MaxPage=228_600_000; //0.25in .. 250in
 public static void SetPageSize(EditorDocument d,long width,long height,Action<PubDocument>? alsoInTheSameStep=null)
 {
  // Clamping happens before the edit, so pages and masters receive identical sizes; e.g. width 100
  // becomes 228600.
  width=Math.Clamp(width,MinPage,MaxPage);height=Math.Clamp(height,MinPage,MaxPage);
  d.Edit("Page setup",()=>{
   foreach(var p in d.Doc.Pages){p.Width=width;p.Height=height;}
   foreach(var m in d.Doc.MasterPages)
   {//scale the master proportionally so elements stay inside the new size
    long ow=m.Width,oh=m.Height;
    // Masters with a zero dimension are skipped, which avoids dividing by zero, and so are masters
    // already at the target size.
    if(ow>0&&oh>0&&(ow!=width||oh!=height))
     foreach(var e in m.Elements)
     {
      var b=e.Bounds;
      // Only X and width scale with the page. An element at X=914400 on a 7772400-wide master
      // resized to 3886200 moves to X=457200, and its height is kept.
      long x=(long)Math.Round(b.X*(double)width/ow),w=(long)Math.Round(b.Width*(double)width/ow);
      //keep the "top half / bottom half" anchoring, the usual header/footer convention
      long y=b.Y+b.Height/2<=oh/2?b.Y:height-(oh-b.Y);
      // After anchoring, y is clamped so the box fits the new height. An element taller than the
      // page lands at y=0.
      if(y<0)y=0;if(y+b.Height>height)y=Math.Max(0,height-b.Height);
      e.Bounds=new(x,y,w,b.Height);
     }
    m.Width=width;m.Height=height;
   }
   // Running the callback inside the same step groups its changes with the page setup.
   alsoInTheSameStep?.Invoke(d.Doc);
  });
 }
 public static void ReplacePicture(EditorDocument d,string imageId,string file)
 {
  // A missing or non-image id returns before the file is read. A missing file throws from
  // ReadAllBytes before any edit starts.
  if(d.Find(imageId) is not ImageElement)return;
  var bytes=File.ReadAllBytes(file);
  var ext=Path.GetExtension(file).ToLowerInvariant();
  // The MIME type is chosen from the extension alone; unknown extensions fall back to
  // application/octet-stream.
  var mime=ext switch{".png"=>"image/png",".jpg"or".jpeg"=>"image/jpeg",".gif"=>"image/gif",".bmp"=>"image/bmp",".tif"or".tiff"=>"image/tiff",".wmf"=>"image/wmf",".emf"=>"image/emf",".webp"=>"image/webp",_=>"application/octet-stream"};
  var res=Operations.AddResource(d,bytes,mime);
  d.Edit("Change picture",()=>{
   // The element is looked up again inside the step, and the cast assumes it is still an image.
   var i=(ImageElement)d.Find(imageId)!;
   // Crop, recolor and colour filters belonged to the old picture, so they are cleared.
   i.ResourceId=res.Id;i.Crop=null;i.Recolor=null;i.BlackWhite=false;i.Greyscale=false;
   //reset to natural aspect within the old frame, keep the center
   try
   {
    using var bmp=SkiaSharp.SKBitmap.Decode(res.Bytes);
    if(bmp is not null&&bmp.Width>0&&bmp.Height>0)
    {
     var b=i.Bounds;double ar=(double)bmp.Width/bmp.Height,br=(double)b.Width/b.Height;
     // For a 200×100 frame (br=2) and a square image (ar=1), br>ar gives w=100, h=100, and the
     // centring offset is 50 on X. Decode failures are swallowed, leaving the old frame.
     double w=br>ar?b.Height*ar:b.Width,h=br>ar?b.Height:b.Width/ar;
     i.Bounds=new(b.X+(long)((b.Width-w)/2),b.Y+(long)((b.Height-h)/2),(long)w,(long)h);
    }
   }catch(Exception){}
  });
 }
 public static void SetCrop(EditorDocument d,string imageId,Crop? crop,RectEmu bounds,string? coalesce=null)
 {
  d.Edit("Crop",()=>{
   if(d.Find(imageId) is not ImageElement i)return;
   // An empty crop is stored as null.
   i.Crop=crop is null||crop.IsEmpty?null:crop;
   i.Bounds=bounds;
  },coalesce);
 }
 //tables: a grid with equal columns/rows and a solid border grid
 public static string InsertTable(EditorDocument d,Page page,RectEmu r,int rows,int cols)
 {
  // Rows are clamped to 1..100 and columns to 1..40.
  rows=Math.Clamp(rows,1,100);cols=Math.Clamp(cols,1,40);
  // The id is created before the step so it can be returned.
  var id=d.NewId();
  d.Edit("Insert table",()=>{
   var t=new TableElement{Id=id,Bounds=r};
   // Integer division drops the remainder: width 1000 over 3 columns gives 333 each, 999 in total.
   for(int c=0;c<cols;c++)t.ColumnWidths.Add(r.Width/cols);
   for(int j=0;j<rows;j++)
   {
    var row=new TableRow{Height=r.Height/rows};
    for(int c=0;c<cols;c++)
     row.Cells.Add(new TableCell{Padding=new(){Left=45720,Right=45720,Top=45720,Bottom=45720},Paragraphs={new Paragraph{Runs={new Run{Text="",Style=TextModel.DefaultStyle with{FontSizePt=10}}}}}});
    t.Rows.Add(row);
   }
   var stroke=new Stroke{Color=new(0,0,0,255),Width=9525};
   // The grid has rows+1 horizontal lines and cols+1 vertical lines spanning it, so a 2×3 table
   // gets 3+4=7 lines.
   for(int j=0;j<=rows;j++)t.Lines.Add(new TableLine{Row0=j,Col0=0,Row1=j,Col1=cols,Stroke=stroke});
   for(int c=0;c<=cols;c++)t.Lines.Add(new TableLine{Row0=0,Col0=c,Row1=rows,Col1=c,Stroke=stroke});
   foreach(var (row,j)in t.Rows.Select((x,i)=>(x,i)))
    foreach(var (cell,c)in row.Cells.Select((x,i)=>(x,i)))
     cell.BorderLeft=cell.BorderRight=cell.BorderTop=cell.BorderBottom=stroke;
   Operations.Live(d,page).Elements.Add(t);
  });
  return id;
 }
 //bullet toggle used by the editor's bullet button; applies to the given paragraphs
 public static void ToggleBullets(IEnumerable<Paragraph> paras)
 {
  var ps=paras.ToList();
  // If any paragraph lacks the bullet, bullets are turned on for all of them; they are removed
  // only when every paragraph already has one.
  bool on=ps.Any(p=>p.ListBullet!="•");
  foreach(var p in ps)
  {
   if(on)
   {p.ListBullet="•";if(p.IndentLeft==0)p.IndentLeft=MinPage;p.IndentFirstLine=-228600;}
   else{p.ListBullet=null;if(p.IndentFirstLine==-228600){p.IndentFirstLine=0;if(p.IndentLeft==MinPage)p.IndentLeft=0;}}
  }
 }
}
//align/distribute, computed in EMU over the union bounds of the selection
public static class ArrangeOperations
{
 public static void Align(EditorDocument d,Page page,IReadOnlyCollection<string> ids,AlignMode mode)
 {
  // The reference box comes from the bounds before the edit; the elements are fetched again inside
  // the step.
  var src=Operations.Primary(d,ids);if(src.Count==0)return;
  //reference box: the page for a single element, the union of the rest for a selection
  var box=src.Count==1?new RectEmu(0,0,page.Width,page.Height)
   :Geometry.Union(src.Select(e=>e.Bounds));
  d.Edit(mode.ToString().StartsWith("Distribute")?"Distribute":"Align",()=>{
   var es=Operations.Primary(d,ids);
   if(mode is AlignMode.DistributeHorizontally or AlignMode.DistributeVertically)
   {
    // Distribution needs at least three elements.
    if(es.Count<3)return;
    bool h=mode==AlignMode.DistributeHorizontally;
    var sorted=es.OrderBy(e=>h?e.Bounds.X:e.Bounds.Y).ToList();
    long total=sorted.Sum(e=>h?e.Bounds.Width:e.Bounds.Height);
    // The gap is the box span minus total size, divided by n−1. A box width of 1000 with three
    // widths of 100 gives a gap of 350 and positions 0, 450 and 900.
    double gap=(double)((h?box.Width:box.Height)-total)/(sorted.Count-1);
    double cur=h?box.X:box.Y;
    foreach(var e in sorted)
    {
     long dx=(long)Math.Round(cur)-(h?e.Bounds.X:e.Bounds.Y);
     foreach(var u in Operations.Units(d,[e.Id]))Geometry.Translate(u,h?dx:0,h?0:dx);
     cur+=(h?e.Bounds.Width:e.Bounds.Height)+gap;
    }
    return;
   }
   foreach(var e in es)
   {
    var b=e.Bounds;
    // Centre and Middle use integer halves. Modes on the other axis yield 0.
    long dx=mode switch{
     AlignMode.Left=>box.X-b.X,
     AlignMode.Center=>box.X+box.Width/2-(b.X+b.Width/2),
     AlignMode.Right=>box.Right-b.Right,
     _=>0,
    };
    long dy=mode switch{
     AlignMode.Top=>box.Y-b.Y,
     AlignMode.Middle=>box.Y+box.Height/2-(b.Y+b.Height/2),
     AlignMode.Bottom=>box.Bottom-b.Bottom,
     _=>0,
    };
    // Elements that need no movement are skipped.
    if(dx!=0||dy!=0)foreach(var u in Operations.Units(d,[e.Id]))Geometry.Translate(u,dx,dy);
   }
  });
 }
}
///Paper sizes for printing. Sizes are in inches.
public sealed record PaperSize(string Name,double WidthIn,double HeightIn)
{
 /// <summary>
 /// The zero width and height set this first entry of All apart from the real sizes.
 /// </summary>
 public static readonly PaperSize SameAsPage=new("Same as publication page",0,0);
 /// <summary>
 /// The A sizes are millimetres divided by 25.4, e.g. 210/25.4 ≈ 8.2677.
 /// </summary>
 public static readonly PaperSize[] All=[SameAsPage,
  new("Letter (8.5 × 11 in)",8.5,11),new("Legal (8.5 × 14 in)",8.5,14),new("Tabloid (11 × 17 in)",11,17),
  new("A4 (210 × 297 mm)",8.2677,11.6929),new("A3 (297 × 420 mm)",11.6929,16.5354),new("A5 (148 × 210 mm)",5.8268,8.2677)];
}
///A label sheet: the sheet, the label, the grid, the first label's position and the pitch. Sizes in inches.
public sealed record LabelSheet(string Name,string Use,double SheetW,double SheetH,double LabelW,double LabelH,int Columns,int Rows,double Left,double Top,double PitchX,double PitchY)
{
 public int PerSheet=>Columns*Rows;
 /// <summary>
 /// The pitch includes the gap between labels: for 5160, a pitch of 2.75 minus a width of 2.625
 /// leaves 0.125in between columns.
 /// </summary>
 public static readonly LabelSheet[] All=[
  new("Avery 5160 / 8160","Address labels, 30 per sheet",8.5,11,2.625,1,3,10,0.1875,0.5,2.75,1),
  new("Avery 5161 / 8161","Address labels, 20 per sheet",8.5,11,4,1,2,10,0.15625,0.5,4.1875,1),
  new("Avery 5162 / 8162","Address labels, 14 per sheet",8.5,11,4,1.333,2,7,0.15625,0.8333,4.1875,1.333),
  new("Avery 5163 / 8163","Shipping labels, 10 per sheet",8.5,11,4,2,2,5,0.15625,0.5,4.1875,2),
  new("Avery 5167 / 8167","Return address labels, 80 per sheet",8.5,11,1.75,0.5,4,20,0.28125,0.5,2.0625,0.5),
  new("Avery 5164 / 8164","Shipping labels, 6 per sheet",8.5,11,4,3.333,2,3,0.15625,0.5,4.1875,3.333),
  new("Avery 5371 / 8371","Business cards, 10 per sheet",8.5,11,3.5,2,2,5,0.75,0.5,3.5,2),
  new("Avery 5392","Name badges, 6 per sheet",8.5,11,4,3,2,3,0.25,1,4,3),
  new("Avery L7160 (A4)","Address labels, 21 per sheet",8.2677,11.6929,2.5,1.5,3,7,0.2843,0.6004,2.5787,1.5),
  new("Avery L7163 (A4)","Address labels, 14 per sheet",8.2677,11.6929,3.898,1.5,2,7,0.1831,0.6004,4,1.5),
  new("Avery L7651 (A4)","Mini labels, 65 per sheet",8.2677,11.6929,1.5,0.8465,5,13,0.1831,0.4331,1.6031,0.8465),
 ];
}
/// <summary>
/// Defaults: the paper follows the page, the gap is 0.125in, the margin is 0.25in, there is no
/// label sheet, and FirstLabel is 1.
/// </summary>
public sealed class PrintSettings
{
 public string Pages{get;set;}="";
 public PaperSize Paper{get;set;}=PaperSize.SameAsPage;
 public double GapIn{get;set;}=0.125;
 public double MarginIn{get;set;}=0.25;
 public PrintLayout Layout{get;set;}
 public PrintSides Sides{get;set;}
 public LabelSheet? Labels{get;set;}
 public int FirstLabel{get;set;}=1;
}
