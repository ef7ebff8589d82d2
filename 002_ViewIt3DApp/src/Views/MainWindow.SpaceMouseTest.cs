/*
 * Runs a scripted SpaceMouse check on the live viewport and returns a text report. It switches the
 * service to fake input at unit speeds and hooks FrameRendered so every rendered frame's time
 * lands in a shared list. Three series follow, each alternating the new and legacy paths twice: a
 * turn from a saved start view, the same turn while each frame is slowed by 150 ms, and a close-up
 * near the scene edge. The edge series checks how far the point under the image centre drifts
 * after the turn. At the end the hook, fake input and original speeds are restored.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Wpf.Ui.Controls;
using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.Views;

public partial class MainWindow :FluentWindow
{
    async Task<string>RunSpaceMouseTest(string stem)
    {
        var report=new System.Text.StringBuilder();
        var culture=System.Globalization.CultureInfo.InvariantCulture;
        var mouse=_spaceMouse??=new SpaceMouseService(this,_viewport);
        // Keeps the user's speeds so they can be put back after the test.
        var speeds=(mouse.TranslationSpeed,mouse.RotationSpeed);
        mouse.TranslationSpeed=1.0;mouse.RotationSpeed=1.0;
        mouse.StartFake();
        var camera=_viewport.Camera;
        var frames=new List<double>();
        var slowMs=0;
        // A break in the edge loop still reaches the unsubscribe below, because it only leaves
        // that loop.
        _viewport.FrameRendered+=OnFrame;
        var (width,height)=_viewport.PixelSize;
        report.AppendLine($"Bild {width} × {height}, {_viewModel.Objects.Count} Objekte, Treiber {(mouse.Status.Length>0?mouse.Status:"-")}");
        _viewport.FitAll();
        await Task.Delay(600);
        var startCamera=SaveCamera();
        foreach(var legacy in new[]{false,true,false,true})
        {
            // Every run starts from the same saved view, so the four results can be compared.
            RestoreCamera(startCamera);
            await Task.Delay(400);
            mouse.LegacyForTest=legacy;
            var (degrees,seconds,steps)=await Measure(1.5);
            // Expects 60° per measured second, e.g. 1.52 s gives 91.2°, and the report prints the
            // measured angle as a percentage of that.
            var expected=60.0*seconds;
            report.AppendLine(string.Create(culture,$"{(legacy?"alt":"neu")}: {degrees:0.0}° in {seconds:0.00} s, erwartet {expected:0.0}° ({degrees/expected*100:0}%), {steps} Schritte, {GpuInfo()}"));
        }
        // OnFrame now blocks 150 ms after each frame, which imitates slow graphics for the second
        // series.
        slowMs=150;
        foreach(var legacy in new[]{false,true,false,true})
        {
            RestoreCamera(startCamera);
            await Task.Delay(400);
            mouse.LegacyForTest=legacy;
            var (degrees,seconds,steps)=await Measure(1.5);
            var expected=60.0*seconds;
            report.AppendLine(string.Create(culture,$"Langsame Grafik (+{slowMs} ms je Bild) {(legacy?"alt":"neu")}: {degrees:0.0}° in {seconds:0.00} s, erwartet {expected:0.0}° ({degrees/expected*100:0}%), {steps} Schritte"));
        }
        slowMs=0;
        var bounds=_viewModel.SceneBoundsForTest();
        // Places the target 70% of the way from the centre toward the maximum in X and Y, e.g.
        // centre X 0 and max X 10 give 7, with Z unchanged.
        var target=new Vec3d(bounds.Center.X+(bounds.Max.X-bounds.Center.X)*0.7,bounds.Center.Y+(bounds.Max.Y-bounds.Center.Y)*0.7,bounds.Center.Z);
        foreach(var legacy in new[]{false,true,false,true})
        {
            _viewport.FitAll();
            await Task.Delay(300);
            var distance=bounds.Radius*0.15;
            var direction=new Vec3d(0.3,-0.5,0.8).Normalized();
            // Forward is -direction, and up is world Z with its part along forward removed, so the
            // camera looks straight at the target.
            camera.SetBasis(direction*-1,(Vec3d.UnitZ-direction*-1*Vec3d.Dot(Vec3d.UnitZ,direction*-1)).Normalized());
            camera.Eye=target+direction*distance;
            camera.FocusDistance=distance;
            // Matches the orthographic half height to the perspective view at the focus distance.
            camera.OrthoHalfHeight=distance*Camera.TanHalfFov;
            _viewport.UserMovedCamera=true;
            _viewport.Invalidate();
            await Task.Delay(400);
            // If the centre pick hits nothing, the whole edge series is skipped.
            if(_viewport.PickScene(width/2,height/2,24) is not Vec3d center)
            { report.AppendLine("Rand: Bildmitte trifft nichts, übersprungen"); break; }
            mouse.LegacyForTest=legacy;
            var turned=(await Measure(0.8)).Item1;
            var projected=camera.GizmoView(width,height).Project(center);
            // A null projection means the point ended up behind the camera.
            var offset=projected is {} pixel?string.Create(culture,$"{Math.Sqrt((pixel.Item1-width/2.0)*(pixel.Item1-width/2.0)+(pixel.Item2-height/2.0)*(pixel.Item2-height/2.0)):0} Pixel von der Mitte"):"aus dem Bild (hinter der Kamera)";
            report.AppendLine(string.Create(culture,$"Rand {(legacy?"alt":"neu")}: {turned:0.0}° gedreht, Punkt der Bildmitte jetzt {offset}"));
            // Both new-mode runs write to the same file name, so the second run overwrites the
            // first.
            if(!legacy)_viewport.SaveScreenshot($"{stem}_spacemouse_rand.png");
        }
        _viewport.FrameRendered-=OnFrame;
        mouse.LegacyForTest=false;
        mouse.StopFake();
        (mouse.TranslationSpeed,mouse.RotationSpeed)=speeds;
        return report.ToString();

        (Vec3d,Vec3d,Vec3d,double,double)SaveCamera()=>(camera.Eye,camera.Forward,camera.Up,camera.FocusDistance,camera.OrthoHalfHeight);
        void RestoreCamera((Vec3d,Vec3d,Vec3d,double,double) state)
        {
            camera.SetBasis(state.Item2,state.Item3);
            camera.Eye=state.Item1;
            camera.FocusDistance=state.Item4;
            camera.OrthoHalfHeight=state.Item5;
            _viewport.UserMovedCamera=true;
            _viewport.Invalidate();
        }
        // A turn under constant input, the same as in the other SpaceMouse checks.
        Task<(double,double,int)>Measure(double seconds)=>SpinWithSpaceMouseAsync(camera,mouse,frames,seconds);
        void OnFrame()
        {
            // This list is shared with SpinWithSpaceMouseAsync through Measure.
            frames.Add(_viewport.LastFrameMs);
            if(slowMs>0)System.Threading.Thread.Sleep(slowMs);
        }
        string GpuInfo()=>$"GPU {(_viewport.LastFrameGpuMs>0?_viewport.LastFrameGpuMs.ToString("0.0",culture):"-")} ms, Zeitstempel {(_viewport.Gpu.TimestampAvailable?"ja":"nein")}";
    }
}
