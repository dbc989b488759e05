/*
 * Builds the top table of the six-degree-of-freedom view as a WPF 3D model group made of extruded
 * rectangular prisms. The upper hinge points of the first three entries of _actuators become
 * offset vectors. Every beam and plate coordinate below is a fixed number plus one of those
 * offsets, so the frame stretches or shifts with the hinge layout. In the unrotated layout frame,
 * six beams span X and are stacked in Y, five beams span Y between the outermost of those, and
 * three plates sit on them, each corner passed through RotateZ90. The group goes through
 * ScaleTable, is kept in _topTableModel, and is attached to _ra only in some display modes.
 */
using HelixToolkit.Wpf;
using MediaPoint3D = System.Windows.Media.Media3D.Point3D;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace MotionHost.ThreeD
{
    /// <summary>
    /// 六自由度台运动可视化控件（HelixToolkit 版本）。
    /// </summary>
    public partial class SixDof3DView : UserControl
    {
        /// <summary>
        /// Reads _actuators[0], [1] and [2], _topTableScale and UpperHingeModelZ, and assigns
        /// _topTableModel. materialDic must contain "BaseTable" and "TablePlate", since a
        /// Dictionary indexer throws KeyNotFoundException for a missing key.
        /// </summary>
        private void InitTopTable(Dictionary<string, Material> materialDic)
        {
            // Each hinge goes through ThreeDMath.RotateZN90 first. Its X and Y are then divided by
            // _topTableScale while Z is not, and a fixed per-hinge constant is subtracted. The
            // vectors serve only as offsets: X parts widen or move beams and plates, and Y parts
            // shift them along Y.
            var upperHinge0 = ThreeDMath.RotateZN90(_actuators[0].UpperHinge);
            var upperHingeVector3_0 = new Vector3(upperHinge0.X / _topTableScale - 599.99994f, upperHinge0.Y / _topTableScale + 490.7479f, upperHinge0.Z - UpperHingeModelZ);

            var upperHinge1 = ThreeDMath.RotateZN90(_actuators[1].UpperHinge);
            var upperHingeVector3_1 = new Vector3(upperHinge1.X / _topTableScale - 724.9932f, upperHinge1.Y / _topTableScale + 274.25967f, upperHinge1.Z - UpperHingeModelZ);

            var upperHinge2 = ThreeDMath.RotateZN90(_actuators[2].UpperHinge);
            var upperHingeVector3_2 = new Vector3(upperHinge2.X / _topTableScale - 125.00012f, upperHinge2.Y / _topTableScale - 764.98914f, upperHinge2.Z - UpperHingeModelZ);


            // Every beam and plate below becomes a separate GeometryModel3D child of this group,
            // in the order built, with a material looked up by name.
            var tableMesh = new Model3DGroup();

            var meshBuilder = new MeshBuilder();

            // axis Y
            meshBuilder.AddBox(new MediaPoint3D(0, -770 + upperHingeVector3_0.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            // The span is symmetric about X = 0, and hinge 1's X widens it on both sides. For
            // example, with upperHingeVector3_1.X = 10 it runs from -819.9 to 819.9, a length of
            // 1639.8. With upperHingeVector3_0.Y = 0 the Y band runs from -810 to -730, so it is
            // 80 wide.
            var o0zXMin = -809.9f - upperHingeVector3_1.X;
            var o0zYMin = -810 + upperHingeVector3_0.Y;
            // Mirroring XMin keeps every X-spanning beam centred on X = 0 whatever the offset is.
            var o0zXMax = -o0zXMin;
            var o0zYMax = -730 + upperHingeVector3_0.Y;
            // Corners run min-min, min-max, max-max, max-min as one closed loop at Z = -40. Each
            // corner is turned by ThreeDMath.RotateZ90 and then converted from
            // System.Numerics.Vector3 to a Media3D point, because BuildExtrudedPolygon takes WPF
            // points. The prism is extruded by -80 with 1e-3 tolerances and uses the BaseTable
            // material.
            var o0z = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o0zXMin, o0zYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o0zXMin, o0zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o0zXMax, o0zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o0zXMax, o0zYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o0z);

            // The second beam uses the same X span and a Y band from -535 to -455. It is shifted
            // by hinge 0's Y, so the first two beams move together with that hinge.
            meshBuilder.AddBox(new MediaPoint3D(0, -495 + upperHingeVector3_0.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            var o1zXMin = -809.9f - upperHingeVector3_1.X;
            var o1zYMax = -455 + upperHingeVector3_0.Y;
            var o1zXMax = -o1zXMin;
            var o1zYMin = -535 + upperHingeVector3_0.Y;
            var o1z = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o1zXMin, o1zYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zXMin, o1zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zXMax, o1zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zXMax, o1zYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o1z);

            // The third beam tracks hinge 1's Y instead, with a band from -157 to -77. The
            // remaining three beams track hinge 2's Y, so changing one hinge's Y moves only the
            // beams tied to it.
            meshBuilder.AddBox(new MediaPoint3D(0, -117 + upperHingeVector3_1.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            var o1zlXMin = -809.9f - upperHingeVector3_1.X;
            var o1zlYMax = -77 + upperHingeVector3_1.Y;
            var o1zlXMax = -o1zlXMin;
            var o1zlYMin = -157 + upperHingeVector3_1.Y;
            var o1zl = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o1zlXMin, o1zlYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zlXMin, o1zlYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zlXMax, o1zlYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zlXMax, o1zlYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o1zl);

            // The last three bands are 135 to 215, 520 to 600 and 730 to 810, each plus
            // upperHingeVector3_2.Y. The outermost bands, -810 and 810 shifted by hinges 0 and 2,
            // bound the Y range that the Y-spanning beams cover.
            meshBuilder.AddBox(new MediaPoint3D(0, +175 + upperHingeVector3_2.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            var o1zrXMin = -809.9f - upperHingeVector3_1.X;
            var o1zrYMax = +215 + upperHingeVector3_2.Y;
            var o1zrXMax = -o1zrXMin;
            var o1zrYMin = +135 + upperHingeVector3_2.Y;
            var o1zr = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o1zrXMin, o1zrYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zrXMin, o1zrYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zrXMax, o1zrYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o1zrXMax, o1zrYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o1zr);

            meshBuilder.AddBox(new MediaPoint3D(0, +560 + upperHingeVector3_2.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            var o2zXMin = -809.9f - upperHingeVector3_1.X;
            var o2zYMax = +600 + upperHingeVector3_2.Y;
            var o2zXMax = -o2zXMin;
            var o2zYMin = +520 + upperHingeVector3_2.Y;
            var o2z = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o2zXMin, o2zYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zXMin, o2zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zXMax, o2zYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zXMax, o2zYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o2z);

            meshBuilder.AddBox(new MediaPoint3D(0, +770 + upperHingeVector3_2.Y, 0), 1619.8 + upperHingeVector3_1.X * 2, 70, 90);
            var o2zlXMin = -809.9f - upperHingeVector3_1.X;
            var o2zlYMax = +810 + upperHingeVector3_2.Y;
            var o2zlXMax = -o2zlXMin;
            var o2zlYMin = +730 + upperHingeVector3_2.Y;
            var o2zl = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o2zlXMin, o2zlYMin, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zlXMin, o2zlYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zlXMax, o2zlYMax, -40)),
                    ThreeDMath.RotateZ90(new Vector3(o2zlXMax, o2zlYMin, -40)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o2zl);

            // axis X
            meshBuilder.AddBox(new MediaPoint3D(-770 - upperHingeVector3_1.X, 0 + (upperHingeVector3_0.Y + upperHingeVector3_2.Y) / 2.0f, 0), 70, 1619.8 - upperHingeVector3_0.Y + upperHingeVector3_2.Y, 90);
            // Five beams, each 80 wide in X, are centred at -770 - v1.X, -370 - v0.X, 0, 370 +
            // v0.X and 770 + v1.X, so they stay mirrored about X = 0. Each runs in Y from
            // upperHingeVector3_0.Y - 809.9 to upperHingeVector3_2.Y + 809.9, which is 0.1 inside
            // the outer edges of the first and last X-spanning beams. With zero Y offsets, each
            // beam is 1619.8 long.
            var o0_lrxMin = -770 - upperHingeVector3_1.X - 40;
            var o0_lrxMax = -770 - upperHingeVector3_1.X + 40;
            var o0_lryMin = upperHingeVector3_0.Y - 809.9f;
            var o0_lryMax = upperHingeVector3_2.Y + 809.9f;
            // The starting Z is -39.9 and the extrusion depth is -79.9, rather than -40 and -80.
            // This offsets these beams by 0.1 from the X-spanning beams they cross, so their faces
            // do not start in the same plane.
            var o0_lr = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o0_lrxMin, o0_lryMin, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_lrxMin, o0_lryMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_lrxMax, o0_lryMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_lrxMax, o0_lryMin, -40 + 0.1f)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80 + 0.1f, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o0_lr);

            // The inner pair sits at ∓(370 + upperHingeVector3_0.X), so hinge 0's X moves these
            // two, while hinge 1's X moves the outer pair at ±(770 + upperHingeVector3_1.X).
            meshBuilder.AddBox(new MediaPoint3D(-370 - upperHingeVector3_0.X, 0 + (upperHingeVector3_0.Y + upperHingeVector3_2.Y) / 2.0f, 0), 70, 1619.8 - upperHingeVector3_0.Y + upperHingeVector3_2.Y, 90);
            var o0_rlxMin = -370 - upperHingeVector3_0.X - 40;
            var o0_rlxMax = -370 - upperHingeVector3_0.X + 40;
            var o0_rlyMin = upperHingeVector3_0.Y - 809.9f;
            var o0_rlyMax = upperHingeVector3_2.Y + 809.9f;
            var o0_rl = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o0_rlxMin, o0_rlyMin, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rlxMin, o0_rlyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rlxMax, o0_rlyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rlxMax, o0_rlyMin, -40 + 0.1f)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80 + 0.1f, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o0_rl);

            // The centre beam has fixed X bounds from -40 to 40; only its Y length follows the
            // hinges.
            meshBuilder.AddBox(new MediaPoint3D(0, 0 + (upperHingeVector3_0.Y + upperHingeVector3_2.Y) / 2.0f, 0), 70, 1619.8 - upperHingeVector3_0.Y + upperHingeVector3_2.Y, 90);
            var o0_cxMin = -40;
            var o0_cxMax = 40;
            var o0_cyMin = upperHingeVector3_0.Y - 809.9f;
            var o0_cyMax = upperHingeVector3_2.Y + 809.9f;
            var o0_c = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o0_cxMin, o0_cyMin, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_cxMin, o0_cyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_cxMax, o0_cyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_cxMax, o0_cyMin, -40 + 0.1f)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80 + 0.1f, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o0_c);

            meshBuilder.AddBox(new MediaPoint3D(370 + upperHingeVector3_0.X, 0 + (upperHingeVector3_0.Y + upperHingeVector3_2.Y) / 2.0f, 0), 70, 1619.8 - upperHingeVector3_0.Y + upperHingeVector3_2.Y, 90);
            var o0_rcxMin = 370 + upperHingeVector3_0.X - 40;
            var o0_rcxMax = 370 + upperHingeVector3_0.X + 40;
            var o0_rcyMin = upperHingeVector3_0.Y - 809.9f;
            var o0_rcyMax = upperHingeVector3_2.Y + 809.9f;
            var o0_rc = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o0_rcxMin, o0_rcyMin, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rcxMin, o0_rcyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rcxMax, o0_rcyMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o0_rcxMax, o0_rcyMin, -40 + 0.1f)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80 + 0.1f, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o0_rc);

            // This mirrors the first beam of this group across X = 0, using the same hinge 1
            // offset with the opposite sign.
            meshBuilder.AddBox(new MediaPoint3D(770 + upperHingeVector3_1.X, 0 + (upperHingeVector3_0.Y + upperHingeVector3_2.Y) / 2.0f, 0), 70, 1619.8 - upperHingeVector3_0.Y + upperHingeVector3_2.Y, 90);
            var o2_rrxMin = 770 + upperHingeVector3_1.X - 40;
            var o2_rrxMax = 770 + upperHingeVector3_1.X + 40;
            var o2_rryMin = upperHingeVector3_0.Y - 809.9f;
            var o2_rryMax = upperHingeVector3_2.Y + 809.9f;
            var o2_rr = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(o2_rrxMin, o2_rryMin, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o2_rrxMin, o2_rryMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o2_rrxMax, o2_rryMax, -40 + 0.1f)),
                    ThreeDMath.RotateZ90(new Vector3(o2_rrxMax, o2_rryMin, -40 + 0.1f)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -80 + 0.1f, 1e-3, 1e-3), materialDic["BaseTable"]);
            tableMesh.Children.Add(o2_rr);

            // table plates
            var t0b1x0 = 395 + upperHingeVector3_2.X;
            // Plates sit at Z = -55, are extruded by 15 and use the TablePlate material. This
            // plate is centred on X = 0, spans ±(395 + upperHingeVector3_2.X), and covers Y from
            // 534.99 to 795 shifted by hinge 2's Y. With zero offsets it is 790 by 260.01.
            var t0b1y0 = 534.99f + upperHingeVector3_2.Y;
            var t0b1x1 = -395 - upperHingeVector3_2.X;
            var t0b1y1 = 795 + upperHingeVector3_2.Y;
            var t0b1 = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(t0b1x0, t0b1y0, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b1x0, t0b1y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b1x1, t0b1y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b1x1, t0b1y0, -55)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], 15, 1e-3, 1e-3), materialDic["TablePlate"]);
            tableMesh.Children.Add(t0b1);

            // The second plate spans X from 370 + v0.X, the inner beam's centre, to 795 + v1.X,
            // which is 25 past the outer beam's centre. Its Y edges come from two different
            // hinges: -520 + v0.Y and -92 + v1.Y. With zero offsets it is 425 by 428.
            var t0b2x0 = 795 + upperHingeVector3_1.X;
            var t0b2y0 = -520 + upperHingeVector3_0.Y;
            var t0b2x1 = 370 + upperHingeVector3_0.X;
            var t0b2y1 = -92 + upperHingeVector3_1.Y;
            var t0b2 = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(t0b2x0, t0b2y0, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b2x0, t0b2y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b2x1, t0b2y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b2x1, t0b2y0, -55)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], 15, 1e-3, 1e-3), materialDic["TablePlate"]);
            tableMesh.Children.Add(t0b2);

            // This mirrors the previous plate across X = 0 by negating both of its X bounds, while
            // keeping the same Y bounds.
            var t0b3x0 = -795 - upperHingeVector3_1.X;
            var t0b3y0 = -520 + upperHingeVector3_0.Y;
            var t0b3x1 = -370 - upperHingeVector3_0.X;
            var t0b3y1 = -92 + upperHingeVector3_1.Y;
            var t0b3 = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(
                [.. new[]
                {
                    ThreeDMath.RotateZ90(new Vector3(t0b3x0, t0b3y0, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b3x0, t0b3y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b3x1, t0b3y1, -55)),
                    ThreeDMath.RotateZ90(new Vector3(t0b3x1, t0b3y0, -55)),
                }.Select(v => new MediaPoint3D(v.X, v.Y, v.Z))], -15, 1e-3, 1e-3), materialDic["TablePlate"]);
            tableMesh.Children.Add(t0b3);

            // ScaleTable receives the unscaled group together with _topTableScale, _modelScale and
            // UpperHingeModelZ. Its result, not tableMesh, is what _topTableModel holds and what
            // this method adds to _ra.
            _topTableModel = ScaleTable(tableMesh, _topTableScale, _modelScale, UpperHingeModelZ);

            // The model is built and stored in every mode. It is attached to _ra only when
            // TableForm is Grid, when KeepAllTableForms is set, or when AdaptiveModel is anything
            // other than LengthsAndParts; otherwise it stays in _topTableModel without being added
            // here.
            if (TableForm == TableFormMode.Grid || KeepAllTableForms || AdaptiveModel != AdaptiveModelMode.LengthsAndParts)
                _ra.Children.Add(_topTableModel);
        }
    }
}
