/*
 * Builds the 4x4 and 3x3 matrices that place a layer in NiVE space from its keyed layer properties
 * (position, X/Y/Z rotation, anchor point, scale, target point). The 3D code applies anchor
 * offset, percent scale, rotation and position to a caller-owned matrix in that order, divides
 * pixel values by the composition width to get NiVE units, and negates Z between the two
 * coordinate conventions. The chained overloads walk from a layer up through ParentLayer and
 * append each qualifying ancestor's transform. Camera and light layers go through
 * CreateCameraMatrix, and its inverted result is multiplied in. Perspective builds a projection
 * matrix from a vertical field of view in degrees.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
namespace NiVE2.PresetPlugin.Utils {
    /// <summary>
    /// 行列関係の操作を扱います。
    /// </summary>
    internal static class MatrixUtil {

        /// <summary>
        /// 指定されたレイヤープロパティを使用して、行列を操作します
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="width"></param>
        /// <param name="property"></param>
        public static void TransformLayer3D(Matrix4D matrix, double width, ReadOnlyDictionary<string, PropertyBase> property) {
            // すべての値を取得する
            Vertex position = ((VertexProperty)property["位置"]).VertexValue;
            // Angles are read as RadianProperty.Angle; the signs of X and Y are flipped when
            // passed to Rotate below, while Z is passed as is.
            double rotateX = ((RadianProperty)property["X回転"]).Angle;
            double rotateY = ((RadianProperty)property["Y回転"]).Angle;
            double rotateZ = ((RadianProperty)property["Z回転"]).Angle;
            Vertex anchor = ((VertexProperty)property["アンカーポイント"]).VertexValue;
            Vertex scale = ((VertexProperty)property["スケール"]).VertexValue;

            // ピクセル値を NiVE 座標に変換する
            anchor.Multiple(1.0 / width);
            // Dividing by width makes one composition width equal 1 unit: with width 1920, a
            // position of 960 px becomes 0.5.
            position.Multiple(1.0 / width);

            // 行列の値を指定した値で変更します
            matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
            // Scale properties are percentages, so 100 becomes a factor of 1.0 and 50 becomes 0.5.
            matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
            // The steps run in the order anchor, scale, rotation, position; matrix products do not
            // commute, so reordering them changes the result.
            matrix.Rotate(-rotateX, -rotateY, rotateZ, true);
            matrix.Translate(position.X, position.Y, -position.Z);
        }

        /// <summary>
        /// 指定された行列位置を使用して、行列を操作します
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="matrix"></param>
        /// <param name="width"></param>
        /// <param name="property"></param>
        public static void TransformLayer3D(ILayer layer, Matrix4D matrix, double width, ReadOnlyDictionary<int, LayerPropertyContainer> property) {
            // Starts at the given layer and climbs ParentLayer until null, so the layer's own
            // transform goes into matrix first and each ancestor's after it.
            ILayer nowLayer = layer;
            bool isParentIsCamara = false;
            while (nowLayer != null) {
                // A layer with no video that is neither an image nor a special item adds nothing,
                // but the walk still continues through it to its parent.
                if (nowLayer.HaveVideo || nowLayer.IsImage || nowLayer.IsSpecialItem) {
                    // Properties come from the caller's dictionary keyed by ItemCode rather than
                    // from the layer, so every layer in the chain must have an entry.
                    LayerPropertyContainer p = property[nowLayer.ItemCode];
                    // 特殊アイテムの調整 (カメラコントローラー)
                    if (nowLayer.SpecialItemType == SpecialItemType.Camera || nowLayer.SpecialItemType == SpecialItemType.Light) {
                        // A camera or light contributes the inverse of its camera matrix; the null
                        // parent makes CreateCameraMatrix start from identity, and the layer's
                        // parent 3D matrix re-expresses its target and position.
                        Matrix4D camera = CreateCameraMatrix(p.LayerProperty, width, null, nowLayer.GetParentMatrix3D());
                        camera.Invert();
                        matrix.Multiple(camera);
                    } else {
                        // 特殊アイテムの調整 (親のカメラコントローラー)
                        if (isParentIsCamara) {
                            // The flag was set in the previous pass, so it is true when the layer
                            // handled just before this one, its child, was a camera; the
                            // accumulated matrix is inverted before this layer's transform is
                            // appended.
                            matrix.Invert();
                        }
                        // すべての値を取得する
                        Vertex position = ((VertexProperty)p.LayerProperty["位置"]).VertexValue;
                        double rotateX = ((RadianProperty)p.LayerProperty["X回転"]).Angle;
                        double rotateY = ((RadianProperty)p.LayerProperty["Y回転"]).Angle;
                        double rotateZ = ((RadianProperty)p.LayerProperty["Z回転"]).Angle;
                        Vertex anchor = ((VertexProperty)p.LayerProperty["アンカーポイント"]).VertexValue;
                        Vertex scale = ((VertexProperty)p.LayerProperty["スケール"]).VertexValue;
                        // ピクセル値を NiVE 座標に変換する
                        anchor.Multiple(1.0 / width);
                        position.Multiple(1.0 / width);
                        // A null parent matrix takes the plain branch below, with no parent
                        // correction.
                        Matrix4D parentMatrix = nowLayer.GetParentMatrix3D();
                        if (parentMatrix != null) {
                            // Invert is called as a statement, so the parent matrix object is
                            // changed before it transforms position into the parent's space.
                            parentMatrix.Invert();
                            // Z座標を一時的に補正し、親の行列で編集して、元に戻す。
                            position.Z = position.Z * -1;
                            position = parentMatrix.Transform(position);
                            position.Z = position.Z * -1;
                            // Translating by the negated [3,0], [3,1] and [3,2] entries strips the
                            // parent matrix's offset, so only its remaining linear part is
                            // multiplied into matrix; the offset is already folded into position.
                            parentMatrix.Translate(-parentMatrix[3, 0], -parentMatrix[3, 1], -parentMatrix[3, 2]);
                            // 行列の値を指定した値で変更します
                            matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
                            // Inserted after the anchor step and before scale, so the inverted
                            // parent's linear part acts on the anchored layer before the layer's
                            // own scale and rotation.
                            matrix.Multiple(parentMatrix);
                            matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
                            matrix.Rotate(-rotateX, -rotateY, rotateZ, true);
                            matrix.Translate(position.X, position.Y, -position.Z);
                        } else {
                            // 行列の値を指定した値で変更します
                            matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
                            matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
                            matrix.Rotate(-rotateX, -rotateY, rotateZ, true);
                            matrix.Translate(position.X, position.Y, -position.Z);
                        }
                    }
                }
                // Set for every layer, including those skipped by the check above, and only for
                // cameras, not lights.
                isParentIsCamara = nowLayer.SpecialItemType == SpecialItemType.Camera;
                nowLayer = nowLayer.ParentLayer;
            }
        }

        /// <summary>
        /// 指定されたレイヤープロパティを使用して、行列を操作します
        /// </summary>
        public static void TransformLayer3D(ILayer layer, Matrix4D matrix, double width, double time) {
            // Same walk and per-layer steps as the dictionary-based overload; only the source of
            // the properties differs, so a change to one belongs in the other too.
            ILayer nowLayer = layer;
            bool isParentIsCamara = false;
            while (nowLayer != null) {
                if (nowLayer.HaveVideo || nowLayer.IsImage || nowLayer.IsSpecialItem) {
                    // Properties are read from each layer at the given time, so the whole chain is
                    // evaluated at the same instant.
                    ReadOnlyDictionary<string, PropertyBase> p = nowLayer.GetLayerProperty(time);
                    // 特殊アイテムの調整 (カメラコントローラー)
                    if (nowLayer.SpecialItemType == SpecialItemType.Camera || nowLayer.SpecialItemType == SpecialItemType.Light) {
                        Matrix4D camera = CreateCameraMatrix(p, width, null, nowLayer.GetParentMatrix3D());
                        camera.Invert();
                        matrix.Multiple(camera);
                    } else {
                        // 特殊アイテムの調整 (親のカメラコントローラー)
                        if (isParentIsCamara) {
                            matrix.Invert();
                        }
                        // すべての値を取得する
                        Vertex position = ((VertexProperty)p["位置"]).VertexValue;
                        double rotateX = ((RadianProperty)p["X回転"]).Angle;
                        double rotateY = ((RadianProperty)p["Y回転"]).Angle;
                        double rotateZ = ((RadianProperty)p["Z回転"]).Angle;
                        Vertex anchor = ((VertexProperty)p["アンカーポイント"]).VertexValue;
                        Vertex scale = ((VertexProperty)p["スケール"]).VertexValue;
                        // ピクセル値を NiVE 座標に変換する
                        anchor.Multiple(1.0 / width);
                        position.Multiple(1.0 / width);
                        Matrix4D parentMatrix = nowLayer.GetParentMatrix3D();
                        if (parentMatrix != null) {
                            parentMatrix.Invert();
                            // Z座標を一時的に補正し、親の行列で編集して、元に戻す。
                            position.Z = position.Z * -1;
                            position = parentMatrix.Transform(position);
                            position.Z = position.Z * -1;
                            parentMatrix.Translate(-parentMatrix[3, 0], -parentMatrix[3, 1], -parentMatrix[3, 2]);
                            // 行列の値を指定した値で変更します
                            matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
                            matrix.Multiple(parentMatrix);
                            matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
                            matrix.Rotate(-rotateX, -rotateY, rotateZ, true);
                            matrix.Translate(position.X, position.Y, -position.Z);
                        } else {
                            // 行列の値を指定した値で変更します
                            matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
                            matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
                            matrix.Rotate(-rotateX, -rotateY, rotateZ, true);
                            matrix.Translate(position.X, position.Y, -position.Z);
                        }
                    }
                }
                // As in the other overload, this records whether the layer just left was a camera,
                // for the inversion on the next pass.
                isParentIsCamara = nowLayer.SpecialItemType == SpecialItemType.Camera;
                nowLayer = nowLayer.ParentLayer;
            }
        }

        /// <summary>
        /// 指定された行列位置を使用して、行列を操作します
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="matrix"></param>
        /// <param name="property"></param>
        public static void TransformLayer2D(ILayer layer, Matrix3D matrix, ReadOnlyDictionary<int, LayerPropertyContainer> property) {
            // 2D form of the same parent walk, with no camera inversion: only Z rotation is used,
            // and positions stay in pixels because nothing is divided by width.
            ILayer nowLayer = layer;
            while (nowLayer != null) {
                if (nowLayer.HaveVideo || nowLayer.IsImage || nowLayer.IsSpecialItem) {
                    LayerPropertyContainer p = property[nowLayer.ItemCode];
                    // すべての値を取得する
                    PointF position = ((VertexProperty)p.LayerProperty["位置"]).PointFValue;
                    // Only the Z rotation is used in 2D, and the angle is narrowed from double to
                    // float.
                    float rotate = (float)((RadianProperty)p.LayerProperty["Z回転"]).Angle;
                    PointF anchor = new PointF();
                    // Defaults that camera and light layers keep: 100% scale, with the target
                    // point used as their anchor below.
                    SizeF scale = new SizeF(100, 100);
                    if (nowLayer.SpecialItemType != SpecialItemType.Camera && nowLayer.SpecialItemType != SpecialItemType.Light) {
                        anchor = ((VertexProperty)p.LayerProperty["アンカーポイント"]).PointFValue;
                        scale = ((VertexProperty)p.LayerProperty["スケール"]).SizeFValue;
                    } else {
                        anchor = ((VertexProperty)p.LayerProperty["目標点"]).PointFValue;
                    }
                    // 行列を操作できなくする特殊な値を修正する。
                    if (scale.Width <= 0.0000000001F && scale.Width > -0.0000000001F) {
                        scale.Width = 0.0000000001F;
                    }
                    if (scale.Height <= 0.0000000001F && scale.Height > -0.0000000001F) {
                        scale.Height = 0.0000000001F;
                    }
                    Matrix3D parentMatrix = nowLayer.GetParentMatrix2D();
                    if (parentMatrix != null) {
                        parentMatrix.Invert();
                        // The position is mapped through the inverted parent; M13 and M23 are then
                        // treated as its offset and removed, as in the 3D code.
                        position = parentMatrix.GetPoint(position.X, position.Y);
                        parentMatrix.Translate(-parentMatrix.M13, -parentMatrix.M23);
                        // 行列の値を指定した値で変更します
                        matrix.Translate(-anchor.X, -anchor.Y);
                        matrix.Multiply(parentMatrix);
                        // Percent scale again: 200 doubles and 50 halves.
                        matrix.Scale(scale.Width / 100, scale.Height / 100);
                        matrix.Rotate(rotate);
                        matrix.Translate(position.X, position.Y);
                    } else {
                        // 行列の値を指定した値で変更します
                        matrix.Translate(-anchor.X, -anchor.Y);
                        matrix.Scale(scale.Width / 100, scale.Height / 100);
                        matrix.Rotate(rotate);
                        matrix.Translate(position.X, position.Y);
                    }
                }
                // Moves to the parent even when this layer added nothing, so transforms on higher
                // ancestors still apply.
                nowLayer = nowLayer.ParentLayer;
            }
        }
        /// <summary>
        /// カメラ行列を作成します
        /// </summary>
        /// <param name="property"></param>
        /// <param name="width"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static Matrix4D CreateCameraMatrix(ReadOnlyDictionary<string, PropertyBase> property, double width, Matrix4D parent) {
            // Passes no parent set-time matrix, so target and position are not re-expressed in a
            // parent's space.
            return CreateCameraMatrix(property, width, parent, null);
        }

        /// <summary>
        /// カメラ行列を作成します
        /// </summary>
        /// <param name="property"></param>
        /// <param name="width"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static Matrix4D CreateCameraMatrix(ReadOnlyDictionary<string, PropertyBase> property, double width, Matrix4D parent, Matrix4D parentSetTimeMatrix) {
            // カメラ行列の作成
            Matrix4D cameraMatrix = new Matrix4D();
            // カメラ情報を取得
            Vertex target = Vertex.Multiple(((VertexProperty)property["目標点"]).VertexValue, 1.0 / width);
            // Both points are converted to NiVE units: with width 1000, a target at (500, 0, 200)
            // px becomes (0.5, 0, 0.2).
            Vertex position = Vertex.Multiple(((VertexProperty)property["位置"]).VertexValue, 1.0 / width);
            // World up is +Y; upAbsoluteY is a NearZ-length shift along Z, used only when the line
            // of sight is parallel to up.
            Vertex up = new Vertex(0, 1, 0);
            Vertex upAbsoluteY = new Vertex(0, 0, ScanlineRenderingObject.NearZ);
            // Z is negated to match the view's Z convention, the same flip the layer transforms
            // apply.
            target.Z *= -1;
            position.Z *= -1;
            // A null parent becomes identity, so the final product needs no null check.
            if (parent == null) {
                parent = new Matrix4D();
            }
            // 親の行列で目標点と位置を変換する
            if (parentSetTimeMatrix != null) {
                // Invert is called as a statement, so the matrix passed in is changed in place
                // before both points are mapped through it.
                parentSetTimeMatrix.Invert();
                target = parentSetTimeMatrix.Transform(target);
                position = parentSetTimeMatrix.Transform(position);
            }

            // 目線方向を求める
            Vertex direction = Vertex.Subtract(position, target);
            double length = direction.GetLength();
            // カメラが目標点と重なっていた場合は補正する
            if (length < ScanlineRenderingObject.NearZ) {
                if (length == 0) {
                    direction.Z = 1;
                } else {
                    direction.Normalize();
                }
                position.Add(Vertex.Multiple(direction, ScanlineRenderingObject.NearZ));
            } else {
                direction.Normalize();
            }

            // if up and direction vectors are parallel, apply imaginary rotation
            if (up.Equals(direction) || up.Equals(Vertex.Multiple(direction, -1.0))) {
                position.Add(upAbsoluteY);
            }

            // カメラ回転
            cameraMatrix.Rotate(((RadianProperty)property["X回転"]).Angle, ((RadianProperty)property["Y回転"]).Angle, ((RadianProperty)property["Z回転"]).Angle, false);
            // Composed as Multiple(parent, Multiple(view, rotation)) in that argument order.
            return Matrix4D.Multiple(parent, Matrix4D.Multiple(Matrix4D.View(position, target, up), cameraMatrix));
        }
        /// <summary>
        /// Builds a perspective projection from a vertical field of view fovy in degrees, a
        /// width-to-height aspect and the clip distances; far comes before near in the argument
        /// order.
        /// </summary>
        public static Matrix4D Perspective(double fovy, double aspect, double far, double near) {

            // Half the field of view in radians: a fovy of 60 gives 30°, about 0.5236.
            double angle = fovy * 0.5 * Math.PI / 180;

            // Cotangent of the half-angle: for a fovy of 60, f = cos30°/sin30° ≈ 1.732, so
            // f/aspect at 16:9 is about 0.974.
            double f = Math.Cos(angle) / Math.Sin(angle);
            // With near 1 and far 100, diff is 99; far equal to near makes diff zero and the depth
            // entries infinite or NaN.
            double diff = far - near;

            // Rows are written in order, with -1 at row 2, column 3 and the depth offset in row 3;
            // with near 1 and far 100, the depth entries are -101/99 ≈ -1.02 and -200/99 ≈ -2.02.
            return new Matrix4D(
                new double[][]{
				    new double[]{f/aspect,0,0,0},
				    new double[]{0,f,0,0},
				    new double[]{0,0,-(far + near) / diff,-1},
				    new double[]{0,0,-2*near*far/diff,0}
			    }
            );
        }
    }
}
