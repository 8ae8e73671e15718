/*
 * Provides helpers around a reference model: a lease that keeps the loaded assembly file open and
 * rehashes it on demand, texture settings that resolve alpha, mesh transforms that mirror geometry
 * or flip triangle winding, toolbar preferences stored in a ConfigNode, screen-layout math for
 * toolbars and popups, and bounding boxes for dimension annotations. The layout functions take a
 * screen size, a desired position and a list of blocked rectangles, and return a FloatRect. In
 * most of them a default rect with zero width means nothing fits. DimensionSnapshot gathers
 * geometry first, then Compute folds it into craft and reference bounds and releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
namespace Stencil
{
 // Keeps the loaded assembly file open for reading and records its hash so
 // later changes to the file can be detected.
 public sealed class AssemblyFileLease : IDisposable
 {
  /// <summary>
  /// Gate serializes creation of the one process-wide lease, which stays cached in _processLease
  /// from then on.
  /// </summary>
  private static readonly object Gate = new object();
  private static AssemblyFileLease _processLease;
  private readonly FileStream _stream;
  public readonly string Path;
  public readonly string Sha256;
  public readonly long Length;
  /// <summary>
  /// Only the first call opens a file; every later call returns that same lease and ignores its
  /// assembly argument.
  /// </summary>
  public static AssemblyFileLease ProtectProcess(System.Reflection.Assembly assembly)
  {
   lock (Gate)
   {
    if (_processLease==null) _processLease=new AssemblyFileLease(assembly.Location);
    return _processLease;
   }
  }
public AssemblyFileLease(string path)
{
 // The path is made absolute so that Verify later checks the same file even if the working
 // directory changes.
 Path=System.IO.Path.GetFullPath(path);
 // FileShare.Read lets other readers open the file while this stream is open, but refuses any
 // writer.
 _stream=new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
 try
 {
  Length=_stream.Length;
  Sha256=Hash();
 }
 catch
 {
  // The stream is closed before rethrowing because the caller never gets an object it could
  // dispose.
  _stream.Dispose();
  throw;
 }
}
string Hash()
{
 // ComputeHash reads from the current position to the end, so without this rewind a second hash
 // would cover no bytes. The result is 64 lowercase hex characters, because the dashes that
 // BitConverter puts between byte pairs are removed.
 _stream.Position=0;
 using (var hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(_stream)).Replace("-","").ToLowerInvariant();
}
public void Verify()
{
 // Locking the stream keeps concurrent Verify calls from moving Position in the middle of a hash.
 // The length comparison runs first, so a resized file fails without being rehashed.
 lock (_stream)
 {
  if (!File.Exists(Path)) throw new IOException("The loaded Stencil DLL path is missing: "+Path);
  if (_stream.Length!=Length || Hash()!=Sha256) throw new IOException("The loaded Stencil DLL changed after initialization: "+Path);
 }
}
public void Dispose()
{
 _stream.Dispose();
}
 }
}

namespace Stencil
{
 // Immutable reference-material texture snapshot.
 public sealed class ReferenceTextureData
 {
  public readonly string Key;
  public readonly byte[] Bytes;
  public readonly int WrapU;
  public readonly int WrapV;
  public readonly int MagFilter;
  public readonly int MinFilter;
  public readonly bool OpaqueAlpha;
  // A negative mask alpha leaves the texture alpha unchanged; otherwise the
  // scaled alpha is cut off into fully opaque or fully transparent.
  public readonly float MaskAlpha;
  public readonly float MaskCutoff;

  /// <summary>
  /// The byte array is stored by reference, so the snapshot stays unchanged only if callers do not
  /// modify the array afterwards.
  /// </summary>
  internal ReferenceTextureData(string key, byte[] bytes, int wrapU, int wrapV, int magFilter, int minFilter, bool opaqueAlpha, float maskAlpha=-1f, float maskCutoff=0.5f)
  {
   Key=key; Bytes=bytes; WrapU=wrapU; WrapV=wrapV; MagFilter=magFilter; MinFilter=minFilter; OpaqueAlpha=opaqueAlpha;
   MaskAlpha=maskAlpha; MaskCutoff=maskCutoff;
  }
  public byte ResolveAlpha(byte alpha)
  {
   // OpaqueAlpha takes precedence over any mask settings.
   if (OpaqueAlpha) return 255;
   // The negated comparison also passes alpha through when MaskAlpha is NaN. Example with mask 1
   // and cutoff 0.5: alpha 128 gives 0.502 and becomes 255, while alpha 127 gives 0.498 and
   // becomes 0.
   if (!(MaskAlpha>=0f)) return alpha;
   return (float)alpha/255f*MaskAlpha>=MaskCutoff ? (byte)255 : (byte)0;
  }
 }
}

namespace Stencil
{
 // Mirrors the mesh on the chosen axes; an odd number of mirrored axes also
 // reverses the triangle winding.
 internal static class ReferenceMeshMirror
 {
  public static ReferenceMeshData Apply(ReferenceMeshData source, bool x, bool y, bool z)
  {
   // With no axis mirrored, the same instance is returned rather than a copy.
   if (!x && !y && !z) return source;
   var vertices=Reflect(source.Vertices,x,y,z);
   // Normals receive the same sign flips as the positions, which is the correct transform for a
   // reflection along an axis.
   var normals=Reflect(source.Normals,x,y,z);
   // XOR is true when an odd number of axes is mirrored. Mirroring x and y together amounts to a
   // rotation, so the winding stays as it is.
   bool reverse=x^y^z;
   var triangles=OrientTriangles(source.Triangles,reverse);
   var submeshes=new ReferenceSubmeshData[source.Submeshes.Length];
   for (int i=0;i<submeshes.Length;i++)
   {
    var submesh=source.Submeshes[i];
    // Each submesh's index list is reoriented separately from the combined list. UVs and component
    // data are shared with the source.
    submeshes[i]=new ReferenceSubmeshData(submesh.MaterialName, OrientTriangles(submesh.Triangles,reverse), submesh.ComponentNames, submesh.DiffuseTextureOverridePath);
   }
   return new ReferenceMeshData(vertices, triangles, source.UVs, normals, submeshes);
  }
  private static Float3[] Reflect(Float3[] values, bool x, bool y, bool z)
  {
   var result=new Float3[values.Length];
   for (int i=0;i<values.Length;i++) result[i]=new Float3(x?-values[i].X:values[i].X, y?-values[i].Y:values[i].Y, z?-values[i].Z:values[i].Z);
   return result;
  }
  private static int[] OrientTriangles(int[] source, bool reverse)
  {
   // When no reversal is needed, the source array itself is returned, so the result can share
   // index arrays with its input.
   if (!reverse) return source;
   var result=(int[])source.Clone();
   // Swapping the second and third index keeps the first one, so [0,1,2] becomes [0,2,1]. One or
   // two trailing indices that do not form a full triangle are left as they are.
   for (int i=0;i+2<result.Length;i+=3) { int t=result[i+1]; result[i+1]=result[i+2]; result[i+2]=t; }
   return result;
  }
 }
}
namespace Stencil
{
 // Flips the triangle winding of each submesh that contains a flipped component.
 internal static class ReferenceMeshWinding
 {
  public static ReferenceMeshData Apply(ReferenceMeshData source, System.Collections.Generic.ISet<string> flippedComponents)
  {
   // An empty set returns the source unchanged.
   if (flippedComponents.Count==0) return source;
   var submeshes=new ReferenceSubmeshData[source.Submeshes.Length];
   // The result's combined triangle list replaces source.Triangles with the submesh lists joined
   // in submesh order.
   var triangles=new System.Collections.Generic.List<int>(source.Triangles.Length);
   for (int s=0;s<submeshes.Length;s++)
   {
    var submesh=source.Submeshes[s];
    bool flip=false;
    // A single matching component is enough to flip the whole submesh.
    foreach (string component in submesh.ComponentNames) if (flippedComponents.Contains(component)) { flip=true; break; }
    if (flip)
    {
     // The submesh's array is cloned so that the source mesh is never modified.
     var triangleICS=(int[])submesh.Triangles.Clone();
     for (int i=0;i+2<triangleICS.Length;i+=3) { int second=triangleICS[i+1]; triangleICS[i+1]=triangleICS[i+2]; triangleICS[i+2]=second; }
     submesh=new ReferenceSubmeshData(submesh.MaterialName, triangleICS, submesh.ComponentNames, submesh.DiffuseTextureOverridePath);
    }
    submeshes[s]=submesh;
    triangles.AddRange(submesh.Triangles);
   }
   return new ReferenceMeshData(source.Vertices, triangles.ToArray(), source.UVs, source.Normals, submeshes);
  }
 }
}
namespace Stencil
{
 // Editor and flight keep independent visibility, collapsed and position state.
 public sealed class ReferenceToolbarPreference
 {
  /// <summary>
  /// These defaults remain whenever a key is absent. The flight instance starts hidden instead.
  /// </summary>
  public bool Visible=true;
  public bool Collapsed;
  public bool CustomPosition;
  public bool LeftAnchored;
  public float X=.5f;
  public float Y;

  /// <summary>
  /// Boolean keys replace the current value only when they parse. X and Y are always reassigned,
  /// using 0.5 and 0 when a value is missing or invalid.
  /// </summary>
  internal void Load(ConfigNode node, string prefix)
  {
   bool value;
   if(bool.TryParse(node.GetValue(prefix+"Visible"),out value))Visible=value;
   if(bool.TryParse(node.GetValue(prefix+"Collapsed"),out value))Collapsed=value;
   if(bool.TryParse(node.GetValue(prefix+"Positioned"),out value))CustomPosition=value;
   if(bool.TryParse(node.GetValue(prefix+"LeftAnchored"),out value))LeftAnchored=value;
   // Coordinates are stored as fractions of the screen size.
   X=ReadCoordinate(node.GetValue(prefix+"X"),.5f);
   Y=ReadCoordinate(node.GetValue(prefix+"Y"),0f);
  }
  internal void Save(ConfigNode node, string prefix)
  {
   node.AddValue(prefix+"Visible",Visible.ToString());
   node.AddValue(prefix+"Collapsed",Collapsed.ToString());
   node.AddValue(prefix+"Positioned",CustomPosition.ToString());
   node.AddValue(prefix+"LeftAnchored",LeftAnchored.ToString());
   // The "R" format with the invariant culture writes text that Load parses back to the same float
   // in any locale.
   node.AddValue(prefix+"X",X.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
   node.AddValue(prefix+"Y",Y.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
  }
  private static float ReadCoordinate(string text, float fallback)
  {
   float value;
   // NaN and infinities fall back to the default, and other values are clamped to [0,1], so 1.7
   // becomes 1.
   if(!float.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value) || float.IsNaN(value) || float.IsInfinity(value)) return fallback;
   return Math.Max(0f,Math.Min(1f,value));
  }
 }
 public sealed class ReferenceToolbarPreferences
 {
  public readonly ReferenceToolbarPreference Editor=new ReferenceToolbarPreference();
  public readonly ReferenceToolbarPreference Flight=new ReferenceToolbarPreference{Visible=false};
  /// <summary>
  /// A null node yields default preferences.
  /// </summary>
  public static ReferenceToolbarPreferences Load(ConfigNode node)
  {
   var result=new ReferenceToolbarPreferences();
   if(node!=null)
   {
    // The prefixes keep editor and flight keys apart within one node, for example toolbarEditorX
    // and toolbarFlightX.
    result.Editor.Load(node,"toolbarEditor");
    result.Flight.Load(node,"toolbarFlight");
   }
   return result;
  }
  public void Save(ConfigNode node)
  {
   Editor.Save(node,"toolbarEditor");
   Flight.Save(node,"toolbarFlight");
  }
 }
}
namespace Stencil
{
 using System;
 using System.Collections.Generic;

 public static class ReferenceToolbarLayout
 {
  public const float Margin=8f;
  public static bool Contains(FloatRect rect, float x, float y)
  {
   // A rect with no area contains nothing. Its right and bottom edges are excluded.
   return rect.Width>0f && rect.Height>0f && x>=rect.X && x<rect.X+rect.Width && y>=rect.Y && y<rect.Y+rect.Height;
  }
  public static bool Overlaps(FloatRect a, FloatRect b)
  {
   // The comparisons are strict, so rects that only share an edge do not overlap.
   return a.X<b.X+b.Width && a.X+a.Width>b.X && a.Y<b.Y+b.Height && a.Y+a.Height>b.Y;
  }
  public static FloatRect PlaceBar(float screenWidth, float screenHeight, float width, float height, ReferenceToolbarPreference preference, float autoCenter, float autoY, IList<FloatRect> blocked, float minimumWidth=340f)
  {
   // An empty rect is returned when the screen cannot hold the bar plus its margins.
   if(screenWidth<=Margin*2f || screenHeight<height+Margin*2f) return new FloatRect();
   if(preference.CustomPosition && preference.LeftAnchored)
   {
    // Left-anchored positions are kept as stored.
    float desiredWidth=preference.Collapsed ? height+12f : Math.Min(width,minimumWidth);
    float allowedWidth=Math.Min(desiredWidth,screenWidth-Margin*2f);
    // Example: screen 1000, width 600, X 0.9. The reserved width is 340, so x = min(900, 652) =
    // 652, and then targetWidth = min(600, 340) = 340.
    float x=Math.Max(Margin,Math.Min(preference.X*screenWidth,screenWidth-Margin-allowedWidth));
    float targetWidth=Math.Min(preference.Collapsed ? height+12f : width,screenWidth-Margin-x);
    return FitWindow(new FloatRect(x,preference.Y*screenHeight,targetWidth,height), screenWidth, screenHeight);
   }
   // A stored position that is not left-anchored is treated as the desired centre of the bar, not
   // its left edge.
   FloatRect result=Place(screenWidth, screenHeight, width, height, preference.CustomPosition ? preference.X*screenWidth : autoCenter, preference.CustomPosition ? preference.Y*screenHeight : autoY, blocked, minimumWidth);
   // Collapsing happens after placement, so the slot is chosen for the full width.
   if(preference.Collapsed && result.Width>0f) result=new FloatRect(result.X,result.Y,Math.Min(height+12f,result.Width),result.Height);
   return result;
  }
  public static float PopupWidth(ReferenceToolbarMenu menu, float uiScale)
  {
   // The default width is 400 at a uiScale of 0.7 and is clamped to 330–520. A uiScale of 1 gives
   // 571, which is clamped to 520.
   float defaultWidth=Math.Max(330f,Math.Min(520f,400f*uiScale/.7f));
   if(menu==ReferenceToolbarMenu.Measurement) return Math.Max(300f,defaultWidth*.85f);
   if(menu==ReferenceToolbarMenu.Mirror || menu==ReferenceToolbarMenu.Display) return defaultWidth*.5f;
   return defaultWidth;
  }
  public static float PopupHeightForContent(float contentHeight, float buttonHeight)
  {
   // Example: content 100.2 and button 20 give 101 + 34 + 16 = 151. The result is never below 90.
   return Math.Max(90f,(float)Math.Ceiling(contentHeight)+34f+Math.Max(16f,buttonHeight*.5f));
  }
  public static FloatRect Place(float screenWidth, float screenHeight, float width, float height, float centerX, float desiredY, IList<FloatRect> blocked, float minimumWidth=340f)
  {
   if(screenWidth<=Margin*2f || screenHeight<height+Margin*2f) return new FloatRect();
   width=Math.Min(width,screenWidth-Margin*2f);
   minimumWidth=Math.Min(width,minimumWidth);
   desiredY=Math.Max(Margin,Math.Min(screenHeight-height-Margin,desiredY));
   // The candidate rows are the clamped desired Y, the top margin, and the row just past each
   // blocked rect.
   var bands=new List<float>{desiredY,Margin};
   foreach(var rect in blocked){float y=rect.Y+rect.Height+Margin;if(y>=Margin&&y<=screenHeight-height-Margin)bands.Add(y);}
   // Rows at or past desiredY come first, nearest first. Each row before desiredY gets
   // 2×screenHeight added, so those rows follow, also nearest first.
   bands.Sort(delegate(float a,float b){float da=a>=desiredY?a-desiredY:screenHeight*2f+desiredY-a,db=b>=desiredY?b-desiredY:screenHeight*2f+desiredY-b;return da.CompareTo(db);});
   foreach(var y in bands)
   {
    var obstacles=new List<FloatRect>();
    // Obstacles are the blocked rects that overlap this row, with 2 px of slack.
    foreach(var rect in blocked) if(rect.Y<y+height+2f && rect.Y+rect.Height>y-2f) obstacles.Add(rect);
    obstacles.Sort(delegate(FloatRect a,FloatRect b){return a.X.CompareTo(b.X);});

    var spaces=new List<Float2>();
    float start=Margin;
    // Gaps between the sorted obstacles keep a Margin on each side. The start point never moves
    // backwards, so overlapping obstacles merge.
    foreach(var rect in obstacles){float end=Math.Min(screenWidth-Margin,rect.X-Margin);if(end>start)spaces.Add(new Float2(start,end));start=Math.Max(start,rect.X+rect.Width+Margin);}
    if(start<screenWidth-Margin)spaces.Add(new Float2(start,screenWidth-Margin));

    var result=new FloatRect();float bestScore=float.MaxValue;
    foreach(var space in spaces)
    {
     float available=space.Y-space.X;
     // A gap narrower than minimumWidth is skipped. A wider gap that is still too small shrinks
     // the bar to the gap.
     if(available<minimumWidth)continue;float usedWidth=Math.Min(width,available);;
     float x=Math.Max(space.X,Math.Min(space.Y-usedWidth,centerX-usedWidth/2f));
     // The score is the distance from the bar's centre to centerX plus 0.2 per lost pixel of
     // width. A 600 bar shrunk to 400 and centred exactly scores 40.
     float score=Math.Abs(x+usedWidth/2f-centerX)+(width-usedWidth)*.2f;
     if(score<bestScore){bestScore=score;result=new FloatRect(x,y,usedWidth,height);}
    }
    // The first row with any fitting gap wins; later rows are not scored.
    if(result.Width>0f)return result;
   }return new FloatRect();
  }
  public static FloatRect Popup(float screenWidth, float screenHeight, float width, float height, FloatRect anchor, IList<FloatRect> blocked, float toolbarHeight=0f)
  {
   if(screenWidth<=Margin*2f || screenHeight<=Margin*2f) return new FloatRect();
   width=Math.Min(width,screenWidth-Margin*2f);
   float clippedX=Math.Max(Margin,Math.Min(screenWidth-width-Margin,anchor.X));
    // contentTop lies 4 px past the anchor's far edge and contentBottom 4 px before its near edge.
    // A below pass ends the popup at contentBottom, and the other pass starts it at contentTop.
    float contentTop=anchor.Y+anchor.Height+4f, contentBottom=anchor.Y-4f;
    float bottomSpace=Math.Max(0f,screenHeight-Margin-contentTop), topSpace=Math.Max(0f,contentBottom-Margin);
    // preferBelow is set when the space after the anchor is at most four toolbar heights and
    // smaller than the space before it, or when the popup fits only before the anchor.
    bool preferBelow=bottomSpace<=(toolbarHeight>0f ? toolbarHeight : anchor.Height)*4f && topSpace>bottomSpace;if(height>bottomSpace && height<=topSpace) preferBelow=true;
    var candidates=new List<float>{clippedX};
    // The candidate x values are the clipped anchor x and the positions flush with either side of
    // each blocked rect.
    foreach(var rect in blocked){candidates.Add(Math.Max(Margin,Math.Min(screenWidth-width-Margin,rect.X-width-Margin)));candidates.Add(Math.Max(Margin,Math.Min(screenWidth-width-Margin,rect.X+rect.Width+Margin)));}
    FloatRect result=new FloatRect();float best=float.MaxValue;
    for(int pass=0;pass<2;pass++)
    {
     bool below=pass==1;
     foreach(var x in candidates)
     {
      // A candidate more than half the popup width away from the anchor is skipped.
      if(Math.Abs(x-clippedX)>width*.5f) continue;
      float limit=Math.Min(height,below?topSpace:bottomSpace);
      foreach(var rect in blocked)
      {
       if(x+width<=rect.X-2f || x>=rect.X+rect.Width+2f) continue;
       // The height shrinks so the popup stops a Margin short of any blocked rect in its column.
       if(below && rect.Y<contentBottom && rect.Y+rect.Height>contentBottom-limit) limit=Math.Min(limit,contentBottom-rect.Y-rect.Height-Margin);
       if(!below && rect.Y+rect.Height>contentTop && rect.Y<contentTop+limit) limit=Math.Min(limit,rect.Y-contentTop-Margin);
      }
      // A popup shorter than 80 px is rejected.
      if(limit<80f) continue;
      // The non-preferred side pays screenWidth+screenHeight, which normally outweighs the offset
      // and shortfall terms, so that side wins only when the preferred side yields nothing.
      float score=Math.Abs(x-clippedX)+(height-limit)*.1f+(below!=preferBelow ? screenWidth+screenHeight : 0f);
      if(score<best){best=score;result=new FloatRect(x,below ? contentBottom-limit : contentTop,width,limit);}
     }
    }
    if(result.Width>0f) return result;
    // The fallback ignores blocked rects. It switches sides when the preferred space is under 80
    // px, and returns empty if neither side has 80 px.
    float fallbackHeight=preferBelow?topSpace:bottomSpace;if(fallbackHeight<80f){preferBelow=!preferBelow;fallbackHeight=preferBelow?topSpace:bottomSpace;}if(fallbackHeight<80f)return new FloatRect();
    float usedHeight=Math.Min(height,fallbackHeight);return new FloatRect(clippedX,preferBelow ? contentBottom-usedHeight : contentTop,width,usedHeight);
  }
  public static FloatRect Nearby(float screenWidth, float screenHeight, float width, float height, FloatRect anchor, FloatRect owner, IList<FloatRect> blocked)
  {
   if(screenWidth<=Margin*2f || screenHeight<=Margin*2f) return new FloatRect();
   width=Math.Min(width,screenWidth-Margin*2f);height=Math.Min(height,screenHeight-Margin*2f);

   // Every x candidate is paired with every y candidate, and each pair is fitted on screen before
   // scoring.
   var xCandidates=new List<float>{anchor.X,anchor.X+anchor.Width-width,anchor.X+anchor.Width*.5f-width*.5f,owner.X-width-Margin,owner.X+owner.Width+Margin,Margin,screenWidth-width-Margin};
   var yCandidates=new List<float>{anchor.Y+anchor.Height+Margin,anchor.Y-height-Margin,anchor.Y,owner.Y+owner.Height+Margin,owner.Y-height-Margin,owner.Y,Margin,screenHeight-height-Margin};
   if(blocked!=null)foreach(var rect in blocked)
   {
    xCandidates.Add(rect.X-width-Margin);xCandidates.Add(rect.X+rect.Width+Margin);
    yCandidates.Add(rect.Y-height-Margin);yCandidates.Add(rect.Y+rect.Height+Margin);
   }
   FloatRect best=new FloatRect();double bestScore=double.MaxValue;
   float ax=anchor.X+anchor.Width*.5f, ay=anchor.Y+anchor.Height*.5f;
   foreach(var x0 in xCandidates)foreach(var y0 in yCandidates)
   {
    var candidate=FitWindow(new FloatRect(x0,y0,width,height),screenWidth,screenHeight);
    float horizontal=Math.Max(0f,Math.Max(candidate.X-ax,ax-candidate.X-candidate.Width));
    float vertical=Math.Max(0f,Math.Max(candidate.Y-ay,ay-candidate.Y-candidate.Height));
    // Overlap with the owner costs 1000 per square pixel and overlap with a blocked rect 100. The
    // gap to the anchor's centre comes next, and small terms break ties towards left alignment
    // just past the anchor.
    double score=OverlapArea(candidate,owner)*1000.0+horizontal+vertical+Math.Abs(candidate.X-anchor.X)*.01+Math.Abs(candidate.Y-(anchor.Y+anchor.Height+Margin))*.01;
    if(blocked!=null)foreach(var rect in blocked) score+=OverlapArea(candidate,rect)*100.0;
    if(score<bestScore){bestScore=score;best=candidate;}
   }
   return best;
  }
  private static float OverlapArea(FloatRect a,FloatRect b){return Math.Max(0f,Math.Min(a.X+a.Width,b.X+b.Width)-Math.Max(a.X,b.X))*Math.Max(0f,Math.Min(a.Y+a.Height,b.Y+b.Height)-Math.Max(a.Y,b.Y));}
  public static FloatRect FitWindow(FloatRect rect, float screenWidth, float screenHeight)
  {
   // Math.Max(1,…) keeps the size positive on a screen narrower than twice the margin.
   float width=Math.Min(rect.Width,Math.Max(1f,screenWidth-Margin*2f));
   float height=Math.Min(rect.Height,Math.Max(1f,screenHeight-Margin*2f));
   return new FloatRect(Math.Max(Margin,Math.Min(rect.X,screenWidth-width-Margin)),Math.Max(Margin,Math.Min(rect.Y,screenHeight-height-Margin)),width,height);
  }
  public static int VisiblePrefix(float availableWidth, float[] itemWidths, float gap)
  {
   int visible=0;
   foreach(var width in itemWidths)
   {
    // Counting stops at the first item that does not fit, even if later ones would. Example:
    // available 100, widths [40,40,10], gap 5: 55 remains, then 10 remains, then 15 > 10 stops,
    // giving 2.
    if(width+gap>availableWidth) break;
    availableWidth-=width+gap;
    visible++;
   }
   return visible;
  }
 }
}
namespace Stencil
{
 public struct DimensionBounds
 {
  /// <summary>
  /// HasValue stays false until the first finite point arrives, and until then each size reads 0.
  /// </summary>
  public bool HasValue;
  public bool Approximate;
  public double MinX;public double MinY;public double MinZ;
  public double MaxX;public double MaxY;public double MaxZ;
  public double Width{get{return HasValue ? MaxX-MinX : 0d;}}
  public double Height{get{return HasValue ? MaxY-MinY : 0d;}}
  public double Length{get{return HasValue ? MaxZ-MinZ : 0d;}}
  public void Add(double x,double y,double z)
  {
   // Any point with a NaN or infinite coordinate is ignored.
   if(double.IsNaN(x)||double.IsNaN(y)||double.IsNaN(z)||double.IsInfinity(x)||double.IsInfinity(y)||double.IsInfinity(z))return;
   if(!HasValue){MinX=MaxX=x;MinY=MaxY=y;MinZ=MaxZ=z;HasValue=true;return;}
   MinX=Math.Min(MinX,x);MaxX=Math.Max(MaxX,x);MinY=Math.Min(MinY,y);MaxY=Math.Max(MaxY,y);MinZ=Math.Min(MinZ,z);MaxZ=Math.Max(MaxZ,z);
  }
  public UnityEngine.Vector3 Corner(int index)
  {
   // Bit 0 selects X, bit 1 Y and bit 2 Z. Index 5 gives (MaxX, MinY, MaxZ), and indices 0–7 cover
   // all the corners.
   return new UnityEngine.Vector3((float)((index&1)==0?MinX:MaxX),(float)((index&2)==0?MinY:MaxY),(float)((index&4)==0?MinZ:MaxZ));
  }
  public static string Metres(double value)
  {
   // Negative values show as 0.000. Three invariant decimals turn 1.23456 into "1.235".
   return Math.Max(0d,value).ToString("0.000",System.Globalization.CultureInfo.InvariantCulture);
  }
  public static DimensionAnnotation Next(DimensionAnnotation current,bool craft,bool reference)
  {
   for(int step=1;step<=4;step++)
   {
    // The loop wraps through the four enum values by their number, starting after current, and
    // skips any mode whose data is unavailable. Hidden is always accepted.
    DimensionAnnotation candidate=(DimensionAnnotation)(((int)current+step)%4);
    if(candidate==DimensionAnnotation.Hidden)return candidate;
    if((candidate==DimensionAnnotation.Both&&craft&&reference)||(candidate==DimensionAnnotation.Craft&&craft)||(candidate==DimensionAnnotation.Reference&&reference))return candidate;
   }
   return DimensionAnnotation.Hidden;
  }
 }
 public sealed class DimensionGeometry
 {
  public UnityEngine.Vector3[] Vertices;
  /// <summary>
  /// ReferenceVertices take precedence over Vertices when both are set.
  /// </summary>
  public Float3[] ReferenceVertices;public int[] Indices;public UnityEngine.Matrix4x4 Matrix;public bool Approximate;
  public void Accumulate(ref DimensionBounds bounds,System.Threading.CancellationToken cancellation)
  {
   cancellation.ThrowIfCancellationRequested();
   // Because && binds tighter than ||, this branch runs when Indices is null or both vertex arrays
   // are null. The bounds are then marked approximate instead of throwing.
   if(Indices==null || ReferenceVertices==null&&Vertices==null){bounds.Approximate=true;return;}
   // The used flags transform each shared vertex once. Vertices that no index refers to never
   // enter the bounds.
   int count=ReferenceVertices!=null?ReferenceVertices.Length:Vertices.Length;bool[] used=new bool[count];
   for(int i=0;i<Indices.Length;i++)
   {
    // Cancellation is checked once every 8192 indices.
    if((i&8191)==0)cancellation.ThrowIfCancellationRequested();
    // Indices outside the vertex array are skipped.
    int index=Indices[i];if(index<0||index>=count||used[index])continue;used[index]=true;
    double x,y,z;if(ReferenceVertices!=null){var v=ReferenceVertices[index];x=v.X;y=v.Y;z=v.Z;}
    else{var v=Vertices[index];x=v.x;y=v.y;z=v.z;}
    // Only the affine rows of Matrix are applied; the projective row is ignored.
    bounds.Add((Matrix.m00*x)+(Matrix.m01*y)+(Matrix.m02*z)+Matrix.m03,
              (Matrix.m10*x)+(Matrix.m11*y)+(Matrix.m12*z)+Matrix.m13,
              (Matrix.m20*x)+(Matrix.m21*y)+(Matrix.m22*z)+Matrix.m23);
   }
   // One approximate geometry makes the whole bounds approximate.
   bounds.Approximate|=Approximate;
  }
 }
 sealed class DimensionSnapshot
 {
  internal readonly List<DimensionGeometry> CraftGeometry=new List<DimensionGeometry>();
  internal object CraftOwner;
  internal int Generation;
  internal Part Root;
  internal Guid? ReferenceId;
  internal int ReferenceRevision;
  internal int PartCount;
  internal string CraftName;
  internal string ReferenceName;
  internal DimensionBounds Craft,Reference;
  internal UnityEngine.Matrix4x4 WorldFromFrame;
  internal UnityEngine.Matrix4x4 ReferenceLocalFromFrame;
  internal DimensionGeometry ReferenceGeometry;
  internal UnityEngine.Matrix4x4 CraftWorldFrame(bool flight,UnityEngine.Matrix4x4 currentRootWorld)
  {
   // In flight the current root matrix is used; otherwise the frame captured in the snapshot.
   return flight?currentRootWorld:WorldFromFrame;
  }
  internal UnityEngine.Matrix4x4 ReferenceWorldFrame(UnityEngine.Matrix4x4 currentReferenceWorld)
  {
   // The stored local-from-frame matrix is applied first, then the current world matrix of the
   // reference.
   return currentReferenceWorld*ReferenceLocalFromFrame;
  }
  /// <summary>
  /// A null craft entry marks the craft bounds approximate. Geometry adds into whatever bounds
  /// already exist.
  /// </summary>
  internal void Compute(System.Threading.CancellationToken cancellation)
  {
   foreach(var item in CraftGeometry)
   {
    if(item==null) Craft.Approximate=true; else item.Accumulate(ref Craft,cancellation);
   }
   if(ReferenceGeometry!=null)ReferenceGeometry.Accumulate(ref Reference,cancellation);
   // Clearing releases the vertex arrays, so calling Compute again leaves both bounds unchanged.
   CraftGeometry.Clear();ReferenceGeometry=null;
  }
 }
}
