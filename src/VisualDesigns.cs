/*
 * Draws two custom WinForms controls and keeps per-account passwords in a file. ClassicPoster
 * loads up to three images from Assets/Classic under a base directory. It paints the current one
 * above a caption band and advances every eight seconds while it is visible, enabled, unfocused
 * and not under the mouse. Its two nested ArrowButton children and the Left/Right keys step it
 * through MoveBy and SyncTimer. CommunityBadge paints a scaled ticket, copies a fixed number to
 * the clipboard on click and shows brief feedback. CredentialVault encrypts each password for the
 * current Windows user, stores it as base64 in a JSON file, and reloads that file on every Store,
 * Read and Remove.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PritaTia {
    /// <summary>
    /// A focusable, double-buffered carousel. index selects the slide shown, and the timer advances
    /// it only while SyncTimer finds no user engagement.
    /// </summary>
    internal sealed class ClassicPoster : Control {
        /// <summary>
        /// Per-window DPI from user32. DpiScale falls back to the Graphics DpiX when this entry
        /// point is missing or returns zero.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
        /// <summary>
        /// Owns one decoded bitmap plus its two caption strings. Disposing the slide disposes the
        /// bitmap.
        /// </summary>
        private sealed class Slide : IDisposable {
            internal readonly Bitmap Art; internal readonly string Name; internal readonly string Location;
            internal Slide(Bitmap art,string name,string location){Art=art;Name=name;Location=location;}
            public void Dispose(){Art.Dispose();}
        }
        private readonly System.Collections.Generic.List<Slide> slides=new System.Collections.Generic.List<Slide>();
        private readonly Timer timer=new Timer();
        private readonly ArrowButton previous; private readonly ArrowButton next;
        private static readonly Color Ink=Color.FromArgb(70,55,42), Paper=Color.FromArgb(255,246,223), Caption=Color.FromArgb(107,83,61), Vermilion=Color.FromArgb(165,77,48);
        /// <summary>
        /// logo stays null when game-logo.png is absent, and OnPaint then skips it. index stays
        /// within slides while slides is non-empty, and stays 0 otherwise.
        /// </summary>
        private readonly Image logo; private int index;

        public ClassicPoster(string baseDir) {
            // UserPaint with double buffering lets OnPaint draw everything itself. Selectable plus
            // TabStop lets the poster take focus, so the arrow keys reach OnKeyDown.
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|
                ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            BackColor=Paper; TabStop=true;
            AccessibleRole=AccessibleRole.Grouping; AccessibleName="忍者海报";
            string folder=Path.Combine(baseDir,"Assets","Classic");
            string logoPath=Path.Combine(folder,"game-logo.png");
            if(File.Exists(logoPath)){
                // Copying into a new Bitmap and disposing the source releases the file lock that
                // Image.FromFile keeps for the image's lifetime.
                using(Image source=Image.FromFile(logoPath)) logo=new Bitmap(source);
            }
            // Each slide loads on its own, and an unreadable file is skipped. slides may therefore
            // end up with zero to three entries, kept in this order.
            LoadSlide(folder,"ramen-morning.jpg","一乐开张啦","鸣人和雏田的一乐拉面");
            LoadSlide(folder,"sand-sculpture.jpg","沙子捏的小狸猫","我爱罗与手鞠 · 砂隐村");
            LoadSlide(folder,"snow-post.jpg","雪夜来信","卡卡西与帕克 · 木叶邮便屋");
            previous=new ArrowButton(this,-1); next=new ArrowButton(this,1);
            Controls.Add(previous); Controls.Add(next);
            // The buttons are created after the slides so their visibility can depend on the
            // count. With fewer than two slides they stay hidden.
            bool rotates=slides.Count>1; previous.Visible=next.Visible=rotates;
            // The accessible text is set here because OnPaint draws it when no slide loaded. The
            // timer is only configured here; SyncTimer decides when it runs.
            UpdateDescription(); timer.Interval=8000; timer.Tick+=(a,b)=>MoveBy(1);
        }
        private void LoadSlide(string directory,string file,string name,string location) {
            try {
                // Missing files raise IOException subtypes and bad image data raises
                // ArgumentException. Both are swallowed, so that slide is simply left out. The
                // copy into a new Bitmap lets the stream and the Image close at once.
                using(FileStream stream=File.OpenRead(Path.Combine(directory,file)))
                using(Image original=Image.FromStream(stream,false,true))
                    slides.Add(new Slide(new Bitmap(original),name,location));
            } catch(IOException) { } catch(UnauthorizedAccessException) { } catch(ArgumentException) { }
        }
        /// <summary>
        /// Steps the index with wrap-around, then restarts the countdown so that a manual step gets
        /// a full interval.
        /// </summary>
        public void MoveBy(int delta) {
            if(slides.Count<2)return;
            // delta%Count keeps the step within one lap, and adding Count makes it non-negative
            // before the final modulo. With three slides, index 0 and delta -1 gives (0-1+3)%3=2,
            // and delta 4 gives (0+1+3)%3=1.
            index=(index+delta%slides.Count+slides.Count)%slides.Count;
            UpdateDescription(); Invalidate();
            // Stopping first resets the countdown. Setting Enabled to true on a timer that is
            // already running does not restart its interval.
            timer.Stop(); SyncTimer();
        }
        private void UpdateDescription() {
            // Combines the slide's name and location with its one-based position and the total
            // count.
            AccessibleDescription=slides.Count==0?"海报暂未载入":
                slides[index].Name+"，"+slides[index].Location+"，第"+(index+1)+"张，共"+slides.Count+"张";
        }
        /// <summary>
        /// Runs the timer only when there is more than one slide and the poster is shown and
        /// enabled. Focus must be outside the poster and its arrow buttons, and the cursor outside
        /// the client area. Every event that can change one of these conditions, including the
        /// arrow buttons' events, calls it again.
        /// </summary>
        private void SyncTimer() {
            // PointToClient and the focus checks need a live handle, so nothing runs during
            // teardown or before creation.
            if(Disposing || IsDisposed || !IsHandleCreated)return;
            timer.Enabled=slides.Count>1 && Visible && Enabled && !ContainsFocus &&
                !ClientRectangle.Contains(PointToClient(Cursor.Position));
        }
        /// <summary>
        /// DpiScale returns 1 until the handle exists, so layout is redone here with the real
        /// scale.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);PerformLayout();SyncTimer();}
        /// <summary>
        /// Stopping here keeps Tick from calling MoveBy on a control that has no window.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e){timer.Stop();base.OnHandleDestroyed(e);}
        protected override void OnVisibleChanged(EventArgs e){base.OnVisibleChanged(e);SyncTimer();}
        protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);SyncTimer();}
        protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);SyncTimer();}
        /// <summary>
        /// Moving onto a child arrow button raises MouseLeave here. The cursor is still inside
        /// ClientRectangle, so the timer stays off.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);SyncTimer();}
        /// <summary>
        /// Repaints to show or hide the focus rectangle drawn at the end of OnPaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);SyncTimer();Invalidate();}
        protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);SyncTimer();Invalidate();}
        /// <summary>
        /// Clicking the poster focuses it, so the arrow keys then step the slides.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left)Focus();}
        /// <summary>
        /// Marks Left and Right as input keys so they arrive at OnKeyDown instead of moving focus
        /// between controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData){switch(keyData&Keys.KeyCode){case Keys.Left:case Keys.Right:return true;}return base.IsInputKey(keyData);}
        protected override void OnKeyDown(KeyEventArgs e){
            // SuppressKeyPress stops the key from also producing a KeyPress once it has stepped
            // the slide.
            if(e.KeyCode==Keys.Left || e.KeyCode==Keys.Right){MoveBy(e.KeyCode==Keys.Left?-1:1);e.Handled=e.SuppressKeyPress=true;}
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Returns the ratio to 96 DPI, multiplied by the form's ContentZoom when the form is a
        /// ReferenceMainForm and by 1 otherwise. For example, 144 DPI with a zoom of 1.25 gives
        /// 1.5*1.25=1.875.
        /// </summary>
        private float DpiScale(){
            if(!IsHandleCreated)return 1f;
            try { uint value=GetDpiForWindow(Handle); if(value!=0)return value/96f*((FindForm() as ReferenceMainForm)?.ContentZoom??1f); }
            catch(EntryPointNotFoundException){ }
            // Reached when GetDpiForWindow is missing or returns zero. The horizontal DPI of a
            // Graphics for this control is used instead.
            using(Graphics g=CreateGraphics())return g.DpiX/96f*((FindForm() as ReferenceMainForm)?.ContentZoom??1f);
        }
        /// <summary>
        /// Converts a 96-DPI design size to device pixels. Math.Round sends exact halves to the
        /// even neighbour, so Px(33,1.5)=49.5 becomes 50.
        /// </summary>
        private static int Px(float value,float scale){return (int)Math.Round(value*scale);}
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // The buttons are assigned partway through the constructor, so any layout requested
            // before then is ignored.
            if(previous==null || next==null)return;
            float scale=DpiScale();
            // Below 440 scaled pixels of width, the compact margin and button size apply.
            bool narrow=Width<Px(440,scale); int m=Px(narrow?9:17,scale);
            int buttonSize=Px(narrow?27:33,scale); int gap=Px(5,scale);
            // Centers the buttons in the bottom caption band. For height 300, width 500 and scale
            // 1, the band is 62 and the button 33, so top = 300-95/2 = 253.
            int top=Height-(CaptionBandHeight(scale)+buttonSize)/2;
            int right=Width-m-buttonSize;
            next.SetBounds(right,top,buttonSize,buttonSize);
            // previous sits left of next with a gap, and OnPaint ends the caption text left of
            // previous.Left.
            previous.SetBounds(right-buttonSize-gap,top,buttonSize,buttonSize);
        }
        /// <summary>
        /// The band is 62 scaled pixels, or 50 below 415 scaled width, capped at a third of the
        /// height and never less than 1.
        /// </summary>
        private int CaptionBandHeight(float scale){
            return Math.Min(Math.Max(1,Height/3),
                Px(Width<Px(415,scale)?50:62,scale));
        }
        /// <summary>
        /// Scales the art to cover area completely and crops the overflow. horizontalFocus and the
        /// fixed 0.46 place the crop window, where 0 means left or top and 1 means right or bottom.
        /// </summary>
        private static void DrawArt(Graphics g,Image art,Rectangle area,float horizontalFocus) {
            // Taking the larger ratio makes both dimensions fill the area. A 1000x500 image drawn
            // into 400x300 gives fill=max(0.4,0.6)=0.6, so the source window is 666.7x500 and
            // starts at x=(1000-666.7)*0.52≈173.
            float fill=Math.Max(area.Width/(float)art.Width,area.Height/(float)art.Height);
            float sourceWidth=area.Width/fill, sourceHeight=area.Height/fill;
            float y=(art.Height-sourceHeight)*0.46F;
            RectangleF source=new RectangleF((art.Width-sourceWidth)*horizontalFocus,y,sourceWidth,sourceHeight);
            using(ImageAttributes attributes=new ImageAttributes()){
                // TileFlipXY mirrors edge pixels during bicubic sampling, so the edges of the
                // drawn area do not blend toward transparency.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode=PixelOffsetMode.HighQuality;
                g.DrawImage(art,area,source.X,source.Y,source.Width,source.Height,GraphicsUnit.Pixel,attributes);
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Rectangle b=ClientRectangle;
            if(b.Width<2 || b.Height<2)return;
            Graphics g=e.Graphics;
            float scale=DpiScale();
            if(slides.Count==0){
                // With no slides, only the accessible description text is drawn, centered.
                TextRenderer.DrawText(g,AccessibleDescription,Font,b,Caption,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                return;
            }
            Slide slide=slides[index]; int band=CaptionBandHeight(scale); int imageHeight=b.Height-band;
            DrawArt(g,slide.Art,new Rectangle(0,0,b.Width,imageHeight),0.52F);
            // The logo is drawn over the art only when both the width and the image area are large
            // enough to hold it.
            if(logo!=null && b.Width>Px(258,scale) && imageHeight>Px(145,scale)){
                // The logo is 156 scaled pixels wide but at most 29% of the width. Its height
                // keeps the logo's aspect ratio.
                int logoLeft=Px(14,scale),logoTop=Px(10,scale); int logoWidth=Math.Min(Px(156,scale),(int)(b.Width*0.29));
                g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo,new Rectangle(logoLeft,logoTop,logoWidth,logoWidth*logo.Height/logo.Width));
            }
            bool narrow=b.Width<Px(440,scale);
            int pad=Px(narrow?12:20,scale),locationSize=Px(narrow?10:12,scale),nameSize=Px(narrow?20:24,scale);
            int textLeft=pad+Px(14,scale);
            // When the arrow buttons show, the text must stop left of them, which relies on
            // OnLayout having placed previous.
            int textRight=slides.Count>1?previous.Left-Px(9,scale):b.Width-pad;
            int nameBand=Math.Min(Px(narrow?25:31,scale),band),locationBand=Px(narrow?14:17,scale);
            // Centers the name and location lines within the band, and falls back to the band's
            // top when they do not fit.
            int top=imageHeight+Math.Max(0,(band-nameBand-locationBand)/2);
            using(Pen rule=new Pen(Color.FromArgb(202,167,113),Math.Max(1,scale)))
                g.DrawLine(rule,0,imageHeight,Width,imageHeight);
            // A small vermilion flag hangs below the rule at pad, with an upward notch in the
            // middle of its bottom edge.
            int mark=Px(7,scale),markHeight=Px(narrow?17:23,scale);
            using(SolidBrush brush=new SolidBrush(Vermilion))
            g.FillPolygon(brush,new Point[]{new Point(pad,imageHeight),new Point(pad+mark,imageHeight),
                new Point(pad+mark,imageHeight+markHeight),new Point(pad+mark/2,imageHeight+markHeight-Px(3,scale)),
                new Point(pad,imageHeight+markHeight)});
            TextFormatFlags flags=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
                TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
            using(Font nameFont=new Font("KaiTi",nameSize,FontStyle.Bold,GraphicsUnit.Pixel))
            using(Font locationFont=new Font("Microsoft YaHei UI",locationSize,FontStyle.Regular,GraphicsUnit.Pixel)) {
                // Position dots appear only in the wide layout. They take the right end of the
                // text area, which then shrinks to leave an 8-pixel gap.
                if(slides.Count>1 && !narrow){
                    // With three slides at scale 1, span is 30, so the dots sit at first, first+10
                    // and first+20, each 5 pixels wide.
                    int dot=Px(5,scale),step=Px(10,scale),span=slides.Count*step;
                    int first=textRight-span,y=imageHeight+(band-dot)/2;
                    g.SmoothingMode=SmoothingMode.AntiAlias;
                    for(int i=0;i<slides.Count;i++){
                        using(SolidBrush brush=new SolidBrush(i==index?Vermilion:Color.FromArgb(201,175,142)))
                            g.FillEllipse(brush,first+i*step,y,dot,dot);
                    }
                    textRight=first-Px(8,scale);
                }
                // Max(1,...) keeps the width positive when the dots and buttons leave no room.
                // EndEllipsis then truncates the name.
                Rectangle nameRect=new Rectangle(textLeft,top,Math.Max(1,textRight-textLeft),nameBand);
                TextRenderer.DrawText(g,slide.Name,nameFont,nameRect,Ink,flags);
                Rectangle locationRect=new Rectangle(textLeft,nameRect.Bottom,nameRect.Width,locationBand);
                TextRenderer.DrawText(g,slide.Location,locationFont,locationRect,Caption,flags);
            }
            // The focus rectangle appears only when the control is focused and the system asks for
            // focus cues.
            if(Focused && ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(b,-3,-3),Paper,Ink);
        }
        protected override void Dispose(bool disposing) {
            // Stops the timer before disposing it, then releases the logo and every slide bitmap
            // this control created.
            if(disposing) { timer.Stop(); timer.Dispose(); if(logo!=null)logo.Dispose(); foreach(Slide s in slides)s.Dispose(); slides.Clear(); }
            base.Dispose(disposing);
        }
        /// <summary>
        /// A round button that steps its owning poster by direction. Its hover and focus changes
        /// call poster.SyncTimer so the poster pauses while the button is engaged.
        /// </summary>
        private sealed class ArrowButton : Button {
            private readonly ClassicPoster poster; private readonly int direction; private bool hot,pressed;
            internal ArrowButton(ClassicPoster owner,int step) {
                // previous gets tab index 0 and next gets 1, so tabbing reaches previous first.
                poster=owner;direction=step;TabIndex=step>=0?1:0;AccessibleName=step<0?"上一张海报":"下一张海报";
                SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
                Cursor=Cursors.Hand;UseVisualStyleBackColor=false;
            }
            protected override void OnClick(EventArgs e) { poster.MoveBy(direction); base.OnClick(e); }
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot=true; poster.SyncTimer(); Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot=false; poster.SyncTimer(); Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed=true; Invalidate(); }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed=false; Invalidate(); }
            /// <summary>
            /// Clears pressed when capture is lost, so the pressed look cannot stick when no
            /// MouseUp arrives.
            /// </summary>
            protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); pressed=false; Invalidate(); }
            protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); poster.SyncTimer(); Invalidate(); }
            protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); poster.SyncTimer(); Invalidate(); }
            protected override bool ProcessCmdKey(ref Message msg,Keys keyData) {
                // A button would otherwise use the arrow keys to move focus. keyData carries
                // modifiers, so only unmodified Left and Right match.
                if(keyData==Keys.Left || keyData==Keys.Right){poster.MoveBy(keyData==Keys.Left?-1:1);return true;}
                return base.ProcessCmdKey(ref msg,keyData);
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g=e.Graphics; Rectangle b=ClientRectangle;
                if(b.Width<2 || b.Height<2)return;
                g.Clear(Paper);g.SmoothingMode=SmoothingMode.AntiAlias;
                // Shrinks the circle inside the client area so the pen stroke is not clipped at
                // the edges.
                Rectangle rect=Rectangle.Inflate(b,-2,-2);rect.Width-=1;rect.Height-=1;
                using(SolidBrush brush=new SolidBrush(pressed?Vermilion:hot?Color.FromArgb(255,224,168):Color.FromArgb(253,238,203)))
                using(Pen pen=new Pen(Focused || hot?Vermilion:Color.FromArgb(177,138,88),Math.Max(1f,b.Width*0.035f))) {
                    g.FillEllipse(brush,rect);g.DrawEllipse(pen,rect);
                }
                float cx=(b.Width-1)*0.5F,cy=(b.Height-1)*0.5F;
                // direction flips the chevron's x offsets. For +1 the tip at cx+w lies right of
                // the arms; for -1 it lies left.
                float w=b.Width*0.076F*direction,h=b.Height*0.145F;
                using(Pen pen=new Pen(pressed?Paper:Ink,Math.Max(1.6f,b.Width*0.066f))) {
                    pen.LineJoin=LineJoin.Round;
                    g.DrawLines(pen,new PointF[]{new PointF(cx-w,cy-h),new PointF(cx+w,cy),new PointF(cx-w,cy+h)});
                }
                if(Focused && ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(b,-3,-3),Paper,Ink);
            }
        }
    }

    /// <summary>
    /// Paints itself in a 248x33 design space scaled to fit. A click puts Number on the clipboard
    /// and shows a feedback text for 1.85 seconds.
    /// </summary>
    internal sealed class CommunityBadge : Button {
        internal const string Number="123456789";
        /// <summary>
        /// Inserting at 6 before 3 keeps the earlier index valid, which splits the nine characters
        /// into three groups of three.
        /// </summary>
        private static readonly string DisplayNumber=Number.Insert(6," ").Insert(3," ");
        internal const string Description="点击复制 QQ 群号 "+Number;
        private static readonly Color Red=Color.FromArgb(153,75,53), Green=Color.FromArgb(47,83,66), Sepia=Color.FromArgb(111,82,57);
        private readonly Timer feedbackTimer=new Timer { Interval=1850 };
        private string feedback; private bool hover;

        internal CommunityBadge() {
            Text="玩家交流群 " + Number; AccessibleName=Text; AccessibleDescription=Description;
            FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; Cursor=Cursors.Hand;
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|
                ControlStyles.OptimizedDoubleBuffer,true);
            // Fires once per click: the handler stops the timer and clears the feedback.
            feedbackTimer.Tick+=delegate { feedbackTimer.Stop();SetFeedback(null); };
        }
        protected override void OnClick(EventArgs e) {
            try {
                // Clipboard.SetText raises ExternalException when the clipboard cannot be opened,
                // for example while another process holds it.
                Clipboard.SetText(Number);
                SetFeedback("群号已复制");
            } catch(ExternalException) { SetFeedback("请重试复制"); }
            // Stop followed by Start restarts the full interval, so repeated clicks keep the
            // message up.
            feedbackTimer.Stop();feedbackTimer.Start();base.OnClick(e);
        }
        private void SetFeedback(string value) {
            feedback=value;
            // Appending the feedback to the accessible name and raising NameChange lets screen
            // readers announce the copy result.
            AccessibleName=value==null?Text:Text+"，"+value;
            AccessibilityNotifyClients(AccessibleEvents.NameChange,-1);
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);hover=true;Invalidate();}
        protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);hover=false;Invalidate();}
        protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
        protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
        protected override void OnPaint(PaintEventArgs e) {
            // Clears to the parent's background so the area outside the ticket blends in.
            // NotebookPaper.Page is used when there is no parent.
            Graphics g=e.Graphics;g.Clear(Parent==null?NotebookPaper.Page:Parent.BackColor);if(Width<4 || Height<4)return;
            // A uniform scale keeps the aspect ratio. A 496x80 badge gets scale=min(2,2.42)=2, and
            // top=(80-66)/2=7 centers it vertically.
            float scale=Math.Min(Width/248F,Height/33F);
            float top=(Height-33F*scale)/2F;
            bool active=hover||(Focused&&ShowFocusCues);
            // Shapes are drawn in design coordinates under the transform. The state is restored
            // before the text, whose rectangles are scaled by hand below.
            GraphicsState state=g.Save();
            g.TranslateTransform(0,top);g.ScaleTransform(scale,scale);
            g.SmoothingMode=SmoothingMode.AntiAlias;
            using(GraphicsPath slip=new GraphicsPath()) {
                // The ticket outline has clipped left corners and a pointed right end.
                slip.AddLines(new PointF[]{new PointF(1f,6f),new PointF(6f,1.8f),new PointF(237f,1.8f),
                    new PointF(246f,9f),new PointF(246f,24f),new PointF(237f,31f),new PointF(6f,31f),new PointF(1f,27f)});
                slip.CloseFigure();
                using(SolidBrush brush=new SolidBrush(active?Color.FromArgb(255,245,214):Color.FromArgb(255,248,230)))
                using(Pen pen=new Pen(active?Red:Color.FromArgb(194,158,114),active?1.6f:1f)) {
                    g.FillPath(brush,slip);g.DrawPath(pen,slip);
                }
            }
            using(SolidBrush mark=new SolidBrush(Red))
            using(Pen paper=new Pen(Color.FromArgb(255,242,215),1.4f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}) {
                using(GraphicsPath card=NotebookPaper.Slip(8f,5.6f,23f,21.6f,4.5f))
                    g.FillPath(mark,card);
                using(GraphicsPath bubble=new GraphicsPath()) {
                    bubble.AddBezier(13,12,13,10.4F,15.5F,10,18.8F,10);
                    bubble.AddBezier(18.8F,10,22.7F,10,25.3F,10.3F,25.3F,13.3F);
                    bubble.AddLine(25.3F,13.3F,25.3F,16.2F);
                    bubble.AddBezier(25.3F,16.2F,25.1F,18.5F,22.6F,19,19.7F,19);
                    bubble.AddLines(new PointF[]{new PointF(19.7F,19),new PointF(16.4F,22.5F),new PointF(16.5F,19)});
                    bubble.AddBezier(16.5F,19,13.8F,18.7F,13,18.1F,13,16.5F);
                    bubble.CloseFigure();
                    g.DrawPath(paper,bubble);
                }
                g.DrawLine(paper,16.5F,14.1F,21.8F,14.1F);
            }
            using(Pen separator=new Pen(Color.FromArgb(208,184,145)))g.DrawLine(separator,104,8,104,25);
            using(Pen pen=new Pen(active?Green:Sepia,1.35f){LineJoin=LineJoin.Round,StartCap=LineCap.Round,EndCap=LineCap.Round}) {
                // Matching the success text selects the icon: a check mark after a successful
                // copy, and the copy symbol otherwise, including while the retry message shows.
                if(feedback=="群号已复制") g.DrawLines(pen,new PointF[]{new PointF(221,17),new PointF(224,20),new PointF(231,12)});
                else {
                    g.DrawLines(pen,new PointF[]{new PointF(223,12),new PointF(223,9.8F),new PointF(230,9.8F),new PointF(230,17.7F),new PointF(228,17.7F)});
                    g.DrawRectangle(pen,219.8F,13.1F,7.5F,8.2F);
                }
            }
            g.Restore(state);
            TextFormatFlags flags=TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
                TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
            // The same design x positions are multiplied by scale and offset by top to give device
            // rectangles.
            Rectangle linkRect=Rectangle.Round(new RectangleF(35*scale,top,67*scale,33*scale));
            Rectangle numberRect=Rectangle.Round(new RectangleF(108*scale,top,107*scale,33*scale));
            using(Font link=new Font("Microsoft YaHei UI",12.2F*scale,FontStyle.Bold,GraphicsUnit.Pixel))
                TextRenderer.DrawText(g,"玩家交流群",link,linkRect,Sepia,flags);
            // While feedback is set, it replaces the grouped number and uses a smaller size in a
            // different face.
            using(Font number=new Font(feedback==null?"Segoe UI":"Microsoft YaHei UI",
                (feedback==null?17.3F:14F)*scale,FontStyle.Bold,GraphicsUnit.Pixel))
                TextRenderer.DrawText(g,feedback??DisplayNumber,number,numberRect,Green,
                    flags|TextFormatFlags.HorizontalCenter);
        }
        protected override void Dispose(bool disposing) { if(disposing) feedbackTimer.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Passwords are stored per trimmed account name and encrypted under the current user with
    /// fixed entropy, so only the same Windows user can read them back. Every failure is quiet.
    /// </summary>
    internal static class CredentialVault {
        /// <summary>
        /// Protect and Unprotect must get the same entropy bytes. With different bytes, stored
        /// entries cannot be decrypted and Read returns an empty string.
        /// </summary>
        private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("4399NarutoLauncher.CredentialVault.v2");
        private static string FilePath { get { return Path.Combine(ReferenceSettings.RootDirectory,"credentials.dat"); } }
        private static CredentialVaultData Load() {
            try {
                // A missing file, or one larger than 131072 bytes, yields an empty vault instead
                // of being parsed.
                if(!File.Exists(FilePath) || new FileInfo(FilePath).Length>131072)return new CredentialVaultData();
                CredentialVaultData data=new JavaScriptSerializer().Deserialize<CredentialVaultData>(File.ReadAllText(FilePath,Encoding.UTF8))??new CredentialVaultData();
                // The serializer replaces Passwords with a case-sensitive dictionary, so the entries
                // are copied into a new instance's; a later duplicate differing in case wins.
                CredentialVaultData loaded=new CredentialVaultData();
                foreach(var entry in data.Passwords)loaded.Passwords[entry.Key]=entry.Value;
                return loaded;
            } catch { return new CredentialVaultData(); }
        }
        /// <summary>
        /// Serializes the whole vault over the file as UTF-8 without a byte order mark. Write
        /// failures are ignored.
        /// </summary>
        private static void Save(CredentialVaultData data) {
            try { File.WriteAllText(FilePath,new JavaScriptSerializer().Serialize(data),new UTF8Encoding(false)); }
            catch { }
        }
        internal static void Store(string account,string password) {
            // A blank account or an empty password stores nothing.
            if(string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password))return;
            CredentialVaultData data=Load();
            byte[] protectedBytes=System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Keys are trimmed and compared case-insensitively, so " Foo" and "foo" overwrite each
            // other's entry.
            data.Passwords[account.Trim()]=Convert.ToBase64String(protectedBytes);
            Save(data);
        }
        internal static string Read(string account) {
            try {
                string encoded;
                // A null account becomes empty. A missing entry, bad base64 or data that cannot be
                // decrypted all make Read return an empty string.
                if(!Load().Passwords.TryGetValue((account??"").Trim(),out encoded))return "";
                byte[] plain=System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(encoded),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            } catch { return ""; }
        }
        /// <summary>
        /// The file is saved only when an entry was actually removed.
        /// </summary>
        internal static void Remove(string account) { CredentialVaultData data=Load(); if(data.Passwords.Remove((account??"").Trim()))Save(data); }
    }
    /// <summary>
    /// The dictionary ignores case, and the serializer writes it as a JSON object keyed by account.
    /// </summary>
    internal sealed class CredentialVaultData { public System.Collections.Generic.Dictionary<string,string> Passwords=new System.Collections.Generic.Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); }
}
