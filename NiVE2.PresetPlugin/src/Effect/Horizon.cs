/*
 * Fills the region of interest with another layer's image wrapped around the composition camera as
 * an infinitely distant sphere. ProcessingImage fetches the source frame and builds a matrix from
 * the three rotation properties and the inverted camera matrix. That camera is the active one, or
 * the composition default when there is none. For each pixel it casts a view ray through an image
 * plane, rotates it, and turns it into longitude and latitude that pick a point in the source. The
 * interpolation switch selects bilinear or nearest sampling, each with parallel and sequential
 * loops sharing one body. Initialize must run first because GetControl and ProcessingImage read
 * the stored layer.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    [UseLayer]
    public class Horizon:EffectBase
    {
        /// <summary>
        /// Host layer stored by Initialize. Its composition supplies the layer selector, the camera
        /// and the source image, and its time conversion and resolution rate are used while
        /// drawing.
        /// </summary>
        private ILayer l;
        public override string PluginName
        {
            get { return "Horizon"; }
        }

        public override string Author
        {
            get { return "Sample Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "コンポジションカメラを中心とした無限大の球を描画します。"; }
        }

        public override string Category
        {
            get { return "シミュレーション"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        public override void Initialize(ILayer layer)
        {
            this.l = layer;
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
                   {
                       new LayerSelectableProperty("ソースレイヤー"),
                       new RadianProperty("X回転"),
                       new RadianProperty("Y回転"),
                       new RadianProperty("Z回転"),
                       new BooleanProperty("補間", true),
                   };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
                   {
                       new LayerSelectablePropertyEditControl("ソースレイヤー", l.Composition, true, false, true, false),
                       new RadianPropertyEditControl("X回転"),
                       new RadianPropertyEditControl("Y回転"),
                       new RadianPropertyEditControl("Z回転"),
                       new BooleanPropertyEditControl("補間"),
                   };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            // Returned unchanged because each output pixel is computed from its position and the
            // source image, never from neighbouring input pixels.
            return roi;
        }

        public override object SaveInnerData()
        {
            // Nothing is persisted; the only field is the layer passed to Initialize.
            return null;
        }

        public override void LoadInnerData(object data)
        {

        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // The source frame is requested at the host layer's time passed through ToWorldTime.
            // When no frame comes back, the image is returned untouched.
            NBitmap source = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property["ソースレイヤー"]).ItemCode, l.ToWorldTime(time));
            if(source != null) {
                int left, top, right, bottom;
                {
                    Rectangle roiInterest = roi.Interest;
                    left = roiInterest.Left;
                    top = roiInterest.Top;
                    right = roi.Interest.Right;
                    bottom = roi.Interest.Bottom;
                }
                int width = image.Width;
                int height = image.Height;
                // Uses one less than the size so that a mapped value of 1 lands on the last pixel
                // index. A source 360 wide gives x from 0 to 359, which keeps nearest-texel
                // indices inside the buffer.
                float texWidth = source.Width - 1f;
                float texHeight = source.Height - 1f;
                byte[] data = image.GetData();
                byte[] tex = source.GetData();
                Matrix4D rotate = new Matrix4D();
                Matrix4D translateMat = new Matrix4D();
                // Without an active camera, the default camera properties and no parent transform
                // feed the camera matrix. Otherwise the camera's properties at this time and the
                // inverse of its parent layer's 3D transform are used.
                ILayer camera = l.Composition.GetActiveCamera(time);
                ReadOnlyDictionary<string, PropertyBase> cmr = null;
                rotate.Rotate(((RadianProperty)property["X回転"]).Angle, ((RadianProperty)property["Y回転"]).Angle, ((RadianProperty)property["Z回転"]).Angle, true);
                if(camera == null) {
                    cmr = l.Composition.GetDefaultCameraProperty();
                    translateMat.Multiple(MatrixUtil.CreateCameraMatrix(cmr, width, null));
                } else {
                    cmr = camera.GetLayerProperty(time);
                    Matrix4D t = new Matrix4D();
                    MatrixUtil.TransformLayer3D(camera.ParentLayer, t, width, time);
                    t.Invert();
                    translateMat.Multiple(MatrixUtil.CreateCameraMatrix(cmr, width, t, camera.GetParentMatrix3D()));
                }
                // Offsets the matrix by the negation of its row 3 entries in columns 0 to 2, then
                // inverts it. This turns view rays by the camera's orientation without its
                // position, so camera movement does not shift the sphere.
                translateMat.Translate(-translateMat[3, 0], -translateMat[3, 1], -translateMat[3, 2]);
                translateMat.Invert();
                // Operand order matters here: swapping the user rotation and the inverted camera
                // matrix changes which one applies first.
                rotate.Multiple(translateMat);
                // Computes half the vertical field of view from the zoom value. With an image
                // height of 480, resolution rate 1 and zoom 480, atan(240 / 480) is about 0.4636
                // radians.
                double fov = Math.Atan(roi.ImageHeight / l.ResolutionRate / ((NumberProperty)cmr["ズーム"]).DoubleValue * 0.5);
                // The cotangent of that half angle is 2 in the example.
                double nearSize = Math.Cos(fov) / Math.Sin(fov);
                {
                    // One pixel step on that image plane; across the full height the span is 2 /
                    // nearSize, centred on zero.
                    double addx = (1 / (double)height / nearSize) * 2;
                    // Both steps use the height so pixels stay square. In the example, 2 / 480 / 2
                    // gives 1/480, so rows span y from -0.5 to 0.5 at z = -1. A ray through the
                    // top row then sits atan(0.5) from centre, the same angle as fov.
                    double addy = (1 / (double)height / nearSize) * 2;
                    if(((BooleanProperty)property["補間"]).Boolean) {
                        if(Parallel.CanMultiThreading) {
                            // Rows run in parallel. Each iteration writes only its own row's bytes
                            // and keeps its own ray vertex.
                            Parallel.For(top, bottom, h => {
                                                          // Centres the plane vertically: row 0 of a 480-high
                                                          // image gives -0.5, and row 240 gives 0.
                                                          double ry = h*addy - addy*image.Height*0.5;
                                                          Vertex rp = new Vertex();
                                                          for(int x = left, i = (h*width + left)*4; x < right; x++, i += 4) {
                                                              rp.X = (x*addx - addx*width*0.5);
                                                              rp.Y = ry;
                                                              rp.Z = -1;
                                                              rp.Normalize();
                                                              rp = rotate.Transform(rp);
                                                              // Atan2(X, Z) lies between -π and π, so dividing by
                                                              // 2π and adding 0.5 spans 0 to 1 across the texture
                                                              // width. A ray along +Z lands on the middle column,
                                                              // and one along -Z lands on the left or right edge,
                                                              // where the seam sits.
                                                              float tx = (float)(Math.Atan2(rp.X, rp.Z)/(Math.PI*2) + 0.5)*texWidth;
                                                              // The elevation above the XZ plane lies between -π/2
                                                              // and π/2, so dividing by π and adding 0.5 maps it
                                                              // to 0 to 1 down the texture height. A level ray
                                                              // lands on the middle row.
                                                              float ty = (float)(Math.Atan2(rp.Y, Math.Sqrt(rp.X*rp.X + rp.Z*rp.Z))/Math.PI + 0.5)*texHeight;
                                                              // Samples bilinearly at the fractional position; the
                                                              // four returned bytes are copied into this pixel.
                                                              byte[] buf = InterpolationMethods.Bilinear(tex, new PointF(tx, ty), source.Width, source.Height);
                                                              data[i] = buf[0];
                                                              data[i + 1] = buf[1];
                                                              data[i + 2] = buf[2];
                                                              data[i + 3] = buf[3];
                                                          }
                                                      });
                        } else {
                            // Sequential fallback with the same per-pixel body as the parallel
                            // branch, so any change to the mapping must be made in all four loops.
                            for(int h = top; h < bottom; h++) {
                                double ry = h*addy - addy*image.Height*0.5;
                                Vertex rp = new Vertex();
                                for(int x = left, i = (h*width + left)*4; x < right; x++, i += 4) {
                                    rp.X = (x*addx - addx*width*0.5);
                                    rp.Y = ry;
                                    rp.Z = -1;
                                    rp.Normalize();
                                    rp = rotate.Transform(rp);
                                    float tx = (float)(Math.Atan2(rp.X, rp.Z)/(Math.PI*2) + 0.5)*texWidth;
                                    float ty = (float)(Math.Atan2(rp.Y, Math.Sqrt(rp.X*rp.X + rp.Z*rp.Z))/Math.PI + 0.5)*texHeight;
                                    byte[] buf = InterpolationMethods.Bilinear(tex, new PointF(tx, ty), source.Width, source.Height);
                                    data[i] = buf[0];
                                    data[i + 1] = buf[1];
                                    data[i + 2] = buf[2];
                                    data[i + 3] = buf[3];
                                }
                            }
                        }
                    } else {
                        if(Parallel.CanMultiThreading) {
                            Parallel.For(top, bottom, h => {
                                                          double ry = h*addy - addy*image.Height*0.5;
                                                          Vertex rp = new Vertex();
                                                          for(int x = left, i = (h*width + left)*4; x < right; x++, i += 4) {
                                                              rp.X = (x*addx - addx*width*0.5);
                                                              rp.Y = ry;
                                                              rp.Z = -1;
                                                              rp.Normalize();
                                                              rp = rotate.Transform(rp);
                                                              // Rounding a value between 0 and the size minus one
                                                              // keeps both coordinates inside the source.
                                                              int tx = Util.RoundToEvenInt32((Math.Atan2(rp.X, rp.Z)/(Math.PI*2) + 0.5)*texWidth);
                                                              int ty = Util.RoundToEvenInt32((Math.Atan2(rp.Y, Math.Sqrt(rp.X*rp.X + rp.Z*rp.Z))/Math.PI + 0.5)*texHeight);
                                                              // Byte offset of the texel. For a 360 by 180 source,
                                                              // tx 359 and ty 179 give (179 * 360 + 359) * 4 =
                                                              // 259196, the start of the last pixel in its 259200
                                                              // bytes.
                                                              int j = (ty*source.Width + tx)*4;
                                                              data[i] = tex[j];
                                                              data[i + 1] = tex[j + 1];
                                                              data[i + 2] = tex[j + 2];
                                                              data[i + 3] = tex[j + 3];
                                                          }
                                                      });
                        } else {
                            for(int h = top; h < bottom; h++) {
                                double ry = h*addy - addy*image.Height*0.5;
                                Vertex rp = new Vertex();
                                for(int x = left, i = (h*width + left)*4; x < right; x++, i += 4) {
                                    rp.X = (x*addx - addx*width*0.5);
                                    rp.Y = ry;
                                    rp.Z = -1;
                                    rp.Normalize();
                                    rp = rotate.Transform(rp);
                                    int tx = Util.RoundToEvenInt32((Math.Atan2(rp.X, rp.Z)/(Math.PI*2) + 0.5)*texWidth);
                                    int ty = Util.RoundToEvenInt32((Math.Atan2(rp.Y, Math.Sqrt(rp.X*rp.X + rp.Z*rp.Z))/Math.PI + 0.5)*texHeight);
                                    int j = (ty*source.Width + tx)*4;
                                    data[i] = tex[j];
                                    data[i + 1] = tex[j + 1];
                                    data[i + 2] = tex[j + 2];
                                    data[i + 3] = tex[j + 3];
                                }
                            }
                        }
                    }
                }
                // The fetched source frame is released once sampling ends; the drawn pixels live
                // in image, which is returned.
                source.Dispose();
            }
            return image;
        }

        public override void Dispose()
        {
            
        }
    }
}
