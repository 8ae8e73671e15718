/*
 * Reads TIFF reference images with LibTiff and returns Color32 pixels in displayed orientation.
 * Open enforces a file-size limit, Metadata validates dimensions and orientation, and Size or Read
 * swap width and height for the transposing orientations 5 to 8.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using UnityEngine;

namespace Stencil {
    internal static class TiffReferenceImage {
        internal static bool Supports(string path) {
            string extension=Path.GetExtension(path);
            return string.Equals(extension,".tif",StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension,".tiff",StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads only the tags, so the displayed size is known without decoding any pixels.
        /// </summary>
        internal static void Size(string path,out int width,out int height) {
            using(Tiff image=Open(path)) {
                int canvasW,canvasH,orientation;
                Metadata(image,out canvasW,out canvasH,out orientation);
                width=orientation>=5?canvasH:canvasW;
                height=orientation>=5?canvasW:canvasH;
            }
        }
        private static Tiff Open(string path) {
            FileInfo info=new FileInfo(path);
            // Files over 512 MiB are refused before LibTiff opens them; a null from Tiff.Open
            // becomes an exception as well.
            if(info.Length>536870912L) throw new InvalidDataException("TIFF file exceeds the import limit.");
            Tiff image=Tiff.Open(path,"r");
            if(image==null) throw new InvalidDataException("TIFF could not be opened.");
            return image;
        }
        private static void Metadata(Tiff image,out int width,out int height,out int orientation) {
            width=image.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            height=image.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            ImageReferenceImporter.CheckSize(width,height);
            orientation=image.GetFieldDefaulted(TiffTag.ORIENTATION)[0].ToInt();
            // Valid values are the eight TIFF orientations from TOPLEFT to LEFTBOT; a file without
            // the tag gets LibTiff's default.
            if(orientation<(int)Orientation.TOPLEFT||orientation>(int)Orientation.LEFTBOT)
                throw new InvalidDataException("Invalid TIFF orientation.");
        }
        internal static Color32[] Read(string path,out int width,out int height) {
            using(Tiff image=Open(path)) {
                int canvasW,canvasH,orientation;
                Metadata(image,out canvasW,out canvasH,out orientation);
                width=orientation>=5?canvasH:canvasW;
                height=orientation>=5?canvasW:canvasH;
                // Pin the orientation explicitly so the raster comes back
                // unflipped; the stored orientation is applied below.
                image.SetField(TiffTag.ORIENTATION,Orientation.TOPLEFT);
                string format;
                TiffRgbaImage rgba=TiffRgbaImage.Create(image,true,out format);
                if(rgba==null) throw new InvalidDataException("Unsupported TIFF: "+format);
                rgba.ReqOrientation=Orientation.TOPLEFT;
                // checked turns a width-times-height overflow into an OverflowException instead of
                // a short buffer.
                int[] raw=new int[checked(canvasW*canvasH)];
                if(!rgba.GetRaster(raw,0,canvasW,canvasH)) throw new InvalidDataException("TIFF pixel decoding failed.");
                Color32[] pixels=new Color32[raw.Length];
                for(int y=0;y<canvasH;y++) for(int x=0;x<canvasW;x++) {
                    int ox,oy;
                    Oriented(x,y,canvasW,canvasH,orientation,out ox,out oy);
                    int v=raw[y*canvasW+x],a=Tiff.GetA(v);
                    // Each stored pixel lands at its oriented position with rows reversed, so row
                    // 0 of the result is the bottom row of the displayed image.
                    pixels[(height-1-oy)*width+ox]=new Color32(Channel(Tiff.GetR(v),a),Channel(Tiff.GetG(v),a),Channel(Tiff.GetB(v),a),(byte)a);
                }
                return pixels;
            }
        }
        // The raster's alpha is premultiplied. Demultiply, rounding the
        // quotient exactly once and clamping to the byte range.
        private static byte Channel(int value,int alpha) {
            // For example, value 64 at alpha 128 gives (16320+64)/128, which is 128; fully
            // transparent pixels become black.
            return (byte)(alpha==0?0:Math.Min(255,(value*255+alpha/2)/alpha));
        }
        /// <summary>
        /// Maps stored raster coordinates to displayed ones; for orientation 6 with w=4 and h=2,
        /// pixel (0,0) goes to (1,0) in a 2-wide output. Orientation 1 and any other value map
        /// unchanged.
        /// </summary>
        internal static void Oriented(int x,int y,int w,int h,int o,out int dx,out int dy) {
            switch(o) {
                case 2: dx=w-1-x; dy=y; break;
                case 3: dx=w-1-x; dy=h-1-y; break;
                case 4: dx=x; dy=h-1-y; break;
                case 5: dx=y; dy=x; break;
                case 6: dx=h-1-y; dy=x; break;
                case 7: dx=h-1-y; dy=w-1-x; break;
                case 8: dx=y; dy=w-1-x; break;
                default: dx=x; dy=y; break;
            }
        }
    }
}
