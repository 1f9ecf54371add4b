/*
 * Drives the publication editor end to end against the local draft store, using the Story
 * destination. It signs in with a fixture session and replaces any leftover Story draft with a
 * two-item recipe that shares one generated PNG asset. It then opens the editor window and
 * exercises the crop, filter, layer, ordering, slider undo, caption and audience controls. After
 * each step it reloads the stored recipe to check what was persisted. Cleanup discards the draft
 * and logs out even when a step throws, and the held exception is rethrown only after that.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    public static async Task CheckPublicationEditor(Shell shell, List<string> checks)
    {
        // Signs in with a fixed fixture session whose expiry is one hour past the current Unix
        // time, so it stays valid for the whole scenario.
        shell.ShowLogin(); shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001","+79990000000",new string('t',32),new string('r',32),DateTimeOffset.UtcNow.ToUnixTimeSeconds()+3600));
        shell.ShowMain();
        // Every store call below is tied to this lease, which belongs to the account captured now;
        // cleanup at the end captures a new one instead.
        Lease lease = shell.Services.Accounts.Capture(); var store=shell.Services.PublicationEditor;
        // A draft left by an earlier run is discarded first, so the recipe saved below starts from
        // a known state.
        PublicationEditorRecipe? stale=store.Load(lease,PublicationDestination.Story);
        if(stale is not null)store.Discard(lease,stale);
        PublicationEditorRecipe expected=PublicationEditorModel.Create(lease.Owner,PublicationDestination.Story);
        // The empty draft is saved first, and its DraftId is then used to attach the image source.
        store.Save(lease,expected,null);
        // The asset records the lowercase hex SHA-256 of the exact PNG bytes, their length and the
        // 320×240 size of the generated pattern, so its metadata matches the stored source.
        byte[] png=PublicationCanvas.Png(EditorPattern(320,240)); var asset=new PublicationEditorAsset(Guid.NewGuid().ToString(),PublicationAssetKind.Image,Convert.ToHexStringLower(SHA256.HashData(png)),png.LongLength,320,240,0);
        store.PutSource(lease,expected.DraftId,asset,"png",png);
        // The first item carries one white stroke layer from (.2,.3) to (.4,.3) and a 9:16 crop
        // value; the layer steps below move this stroke and then restore it.
        var drawing=new PublicationOverlay(Guid.NewGuid().ToString(),PublicationElementKind.Stroke,"",null,"#FFFFFF",.03,.3,.3,1,0,[new(.2,.3),new(.4,.3)],1); var firstItem=new PublicationEditorItem(Guid.NewGuid().ToString(),asset.Id,new PublicationCrop(0,false,PublicationFit.Fit,1,0,0,9/16.0),new PublicationFilter(PublicationEditorFilter.Original,.7),new PublicationVideoEdit(0,0,false),[drawing]);
        // The second item shares the same asset but uses a square crop, the cool filter and no
        // layers, so switching media shows different control values.
        var secondItem=firstItem with{Id=Guid.NewGuid().ToString(),Crop=new PublicationCrop(0,false,PublicationFit.Fit,1,0,0,1),Filter=new PublicationFilter(PublicationEditorFilter.Cool,.7),Elements=[]};
        // firstItem is listed first and made current, so the editor opens on the item with the
        // stroke layer and the original filter.
        var saved=expected with{Items=[firstItem,secondItem],Assets=[asset],CurrentItemId=firstItem.Id,Caption="Черновик истории",Audience="contacts"};
        store.Save(lease,saved,expected);
        // Any failure inside the try is held in editorFailure, so the draft cleanup and logout
        // below still run before it is rethrown.
        PublicationEditor editor=shell.EditPublication(); Exception? editorFailure=null;
        try
        {
            // The editor counts as loaded once the add-media button is enabled and the 360-wide
            // preview Image has a source; the text argument repeats the condition.
            await Until(()=>Native(editor,"Добавить фото или видео").IsEnabled&&Descendants<Image>(editor).Any(i=>i.Width==360&&i.Source!=null),"()=>Native(editor,\"Добавить фото или видео\").IsEnabled&&Descendants<Image>(editor).Any(i=>i.Width==360&&i.Source!=null)");
            Assert(Descendants<TextBox>(editor).Single(t=>AutomationProperties.GetName(t)=="Подпись публикации").Text==saved.Caption,"Native editor restores saved caption and rendered canvas",checks);
            // Rotating writes to the draft at once: the reload shows one quarter turn while
            // Publish stays disabled until the tool is applied.
            Click(editor,"↻ Поворот"); var cropSaved=store.Load(lease,PublicationDestination.Story).Items;
            Assert(cropSaved[0].Crop.QuarterTurns==1&&!Native(editor,"Опубликовать").IsEnabled,"Crop edit saves draft but requires explicit tool Apply before publication",checks);
            Click(editor,"Отменить инструмент");
            // The draft is reloaded after Cancel to prove the revert reached the store, not only
            // the controls.
            cropSaved=store.Load(lease,PublicationDestination.Story).Items;
            Assert(cropSaved[0].Crop.QuarterTurns==0,"Tool Cancel restores entry recipe and persistence",checks);
            // The selector is looked up by the text Оригинал, the first item's filter; later
            // lookups use the same text even after the selection has changed.
            var filterChoice=InstalledReferenceSelector(editor,"Оригинал");
            // Index 5 is expected to map to the Vivid filter.
            filterChoice.SelectedIndex=5;
            // Setting SelectedIndex directly is enough to persist the filter; no apply click comes
            // before this reload.
            var filterSaved=store.Load(lease,PublicationDestination.Story).Items;
            Assert(filterSaved[0].Filter.Kind==PublicationEditorFilter.Vivid,"Filter selection changes the persisted preview recipe",checks);
            Click(editor,"Отменить инструмент");
            Assert(InstalledReferenceSelector(editor,"Оригинал").SelectedIndex==0,"Tool Cancel restores the visible filter control",checks);
            // The layer list is the one ComboBox holding an item tagged with the stroke's Id;
            // selecting that item makes the X slider act on this layer.
            var layers=Descendants<ComboBox>(editor).Single(c=>c.Items.OfType<ComboBoxItem>().Any(i=>i.Tag as string==drawing.Id)); layers.SelectedItem=layers.Items.OfType<ComboBoxItem>().Single(i=>i.Tag as string==drawing.Id);
            Descendants<Slider>(editor).Single(s=>AutomationProperties.GetName(s)=="Слой: X").Value=.5;
            // The drawing, selected in the layer list by its tag, sits at X .3 with points at X .2
            // and .4; setting X to .5 shifts it by .2, so the stroke is expected at .4 and .6.
            var movedDrawing=store.Load(lease,PublicationDestination.Story).Items[0].Elements.Single();
            Assert(Math.Abs(movedDrawing.Points[0].X-.4)<1e-3 && Math.Abs(movedDrawing.Points[1].X-.6)<1e-3,"Moving a drawing layer translates its actual stroke geometry",checks);
            Click(editor,"Отменить инструмент");
            // After Cancel, the first point must equal the original .2 exactly, not just within
            // tolerance.
            Assert(store.Load(lease,PublicationDestination.Story).Items[0].Elements.Single().Points[0].X==.2,"Canceling a layer move restores its original path",checks);
            // Clicking 2 makes the second item current.
            Click(editor,"2");
            // The second item has the cool filter at index 2 and the square crop at index 1.
            Assert(InstalledReferenceSelector(editor,"Оригинал").SelectedIndex==2 && InstalledReferenceSelector(editor,"9:16").SelectedIndex==1,"Switching media synchronizes filter and crop controls",checks);
            // Moving the current second item earlier swaps the order, so the stored Items[0]
            // becomes secondItem.
            Click(editor,"← Раньше");
            Assert(store.Load(lease,PublicationDestination.Story).Items[0].Id==secondItem.Id,"Reordering the strip persists explicit publication order",checks);
            // From here Items[0] is secondItem, and the undo check below expects this slider to
            // return to 1.
            var zoom=Descendants<Slider>(editor).Single(s=>AutomationProperties.GetName(s)=="Масштаб");
            // The press and release bracket the two value changes as one gesture: only the final
            // 1.4 should reach the store, and a single Undo must return the slider to 1.
            zoom.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=UIElement.PreviewMouseLeftButtonDownEvent});
            zoom.Value=1.2; zoom.Value=1.4;
            zoom.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=UIElement.PreviewMouseLeftButtonUpEvent});
            Assert(Math.Abs(store.Load(lease,PublicationDestination.Story).Items[0].Crop.Zoom-1.4)<1e-3,"Native slider gesture commits its final crop once",checks);
            Click(editor,"Отменить"); Assert(Math.Abs(zoom.Value-1)<1e-3,"One Undo reverses the entire slider gesture",checks);
            // Applying the tool accepts the pending edits before the caption and audience steps.
            Click(editor,"Применить инструмент");
            var captionBox=Descendants<TextBox>(editor).Single(t=>AutomationProperties.GetName(t)=="Подпись публикации");
            // The caption includes an emoji so that non-ASCII text is stored; index 1 of the
            // audience selector found by Мои контакты is expected to store close_friends.
            captionBox.Text="Сохранённый текст 🟦";InstalledReferenceSelector(editor,"Мои контакты").SelectedIndex=1;
            var savedText=store.Load(lease,PublicationDestination.Story);
            Assert(savedText.Caption==captionBox.Text&&savedText.Audience=="close_friends","Caption and story audience persist independently of publication",checks);
            // Snapshots are taken at a wide and a compact size; the compact layout must keep the
            // apply control narrower than the add-media button and the canvas still visible.
            editor.Width=1080;editor.Height=820;editor.UpdateLayout();Snapshot(editor,"ui-publication-editor-wide.png");
            editor.Width=800;editor.Height=680;editor.UpdateLayout();Snapshot(editor,"ui-publication-editor-compact.png");
            Assert(Native(editor,"Применить инструмент").ActualWidth<Native(editor,"Добавить фото или видео").ActualWidth &&
                Descendants<Image>(editor).Single(i=>i.Width==360).ActualWidth>0,"Compact editor retains accessible tool controls and a visible media canvas",checks);
            // The rendered canvas is encoded to PNG bytes before closing, so the reopened editor
            // can be compared byte for byte.
            byte[] visible=PublicationCanvas.Png((BitmapSource)Descendants<Image>(editor).Single(i=>i.Width==360).Source);
            editor.Close();editor=shell.EditPublication();
            await Until(()=>Native(editor,"Добавить фото или видео").IsEnabled&&Descendants<Image>(editor).Any(i=>i.Width==360&&i.Source!=null),"()=>Native(editor,\"Добавить фото или видео\").IsEnabled&&Descendants<Image>(editor).Any(i=>i.Width==360&&i.Source!=null)");
            byte[] again=PublicationCanvas.Png((BitmapSource)Descendants<Image>(editor).Single(i=>i.Width==360).Source);
            Assert(visible.SequenceEqual(again)&&InstalledReferenceSelector(editor,"Мои контакты").SelectedIndex==1,"Close and reopen reproduces the exact rendered preview and audience",checks);
            // Re-accepting the current session retires the lease the editor was opened with, which
            // is expected to close the editor window.
            shell.Services.Accounts.Accept(shell.Services.Accounts.Current!);
            await Until(()=>!editor.IsVisible,"()=>!editor.IsVisible");
            Assert(true,"Retired account lease closes the editable draft window",checks);
        }
        catch(Exception failure){editorFailure=failure;}
        if(editor.IsVisible)editor.Close();
        // A fresh lease is captured for cleanup because the original one may have been retired by
        // the re-accept inside the try.
        Lease currentLease=shell.Services.Accounts.Capture();
        PublicationEditorRecipe? open=store.Load(currentLease,PublicationDestination.Story);
        if(open is not null)store.Discard(currentLease,open);
        await shell.Logout();
        // ExceptionDispatchInfo rethrows the stored failure with its original stack trace once
        // cleanup has finished.
        if(editorFailure is not null)ExceptionDispatchInfo.Capture(editorFailure).Throw();
    }
}
