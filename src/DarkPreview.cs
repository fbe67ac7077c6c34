/*
 * Shows a print preview in a dark window. The constructor prints the document once through a
 * preview controller and keeps each page as an image, and the back and forward buttons move an
 * index through those images. RefreshPage hands the current image to a nested canvas, which scales
 * the page to fit and repaints it so a white sheet turns dark. The form owns the page images and
 * disposes them with itself.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ListEditor {
    public sealed class DarkPreview : DarkForm {
        readonly PreviewPageInfo[] pages;
        readonly PreviewCanvas canvas;
        int current;
        readonly Label number=new Label{AutoSize=true,Margin=new Padding(20,14,20,0)};

        public DarkPreview(PrintDocument document,Action print){
            Text="Просмотр печати — "+document.DocumentName;Size=new Size(1020,800);MinimumSize=new Size(800,560);MaximizeBox=true;
            // Printing through the preview controller renders the pages to images instead of a
            // printer, and it must happen before the RefreshPage call at the end reads pages.
            var controller=new PreviewPrintController{UseAntiAlias=true};document.PrintController=controller;document.Print();pages=controller.GetPreviewPageInfo();
            var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=64,Padding=new Padding(10,1,10,1),WrapContents=false};
            var back=Button("← Назад",DialogResult.None);back.Click+=delegate{if(current>0){current--;RefreshPage();}};
            var forward=Button("Вперёд →",DialogResult.None);forward.Click+=delegate{if(current+1<pages.Length){current++;RefreshPage();}};
            var printButton=Button("Печать…",DialogResult.None);printButton.Click+=delegate{print();};
            var close=Button("Закрыть",DialogResult.Cancel);
            top.Controls.Add(back);top.Controls.Add(number);top.Controls.Add(forward);top.Controls.Add(printButton);top.Controls.Add(close);
            // The canvas is added before the top bar so that the bar docks first and takes its 64
            // pixels, and the filled canvas gets the rest.
            canvas=new PreviewCanvas{Dock=DockStyle.Fill};Controls.Add(canvas);Controls.Add(top);CancelButton=close;RefreshPage();
        }
        /// <summary>
        /// With no pages, Page stays null, the canvas paints only its background and the count reads
        /// 0 / 0.
        /// </summary>
        void RefreshPage(){if(pages.Length>0)canvas.Page=pages[current].Image;number.Text=Math.Min(current+1,pages.Length)+" / "+pages.Length;canvas.Invalidate();}
        protected override void Dispose(bool disposing){if(disposing)foreach(var page in pages)page.Image.Dispose();base.Dispose(disposing);}

        sealed class PreviewCanvas:Control {
            public Image Page;
            /// <summary>
            /// A resize repaints the whole control, since the page is scaled and centred to it;
            /// double buffering stops the flicker, as every paint clears the whole control first.
            /// </summary>
            public PreviewCanvas(){DoubleBuffered=true;ResizeRedraw=true;}
            protected override void OnPaint(PaintEventArgs e){
                e.Graphics.Clear(Palette.Create(true).Canvas);
                if(Page==null)return;
                // Fits the page with at least 25 pixels on each side and 17 above and below. For
                // example, a 1000×700 control and an 850×1100 page give a zoom of min(1.118,
                // 0.605) = 0.605, so the target is 515×666 at x 242, y 17.
                float zoom=Math.Min((Width-50f)/Page.Width,(Height-34f)/Page.Height);
                var target=new Rectangle(
                    (int)((Width-Page.Width*zoom)/2),
                    17,
                    (int)(Page.Width*zoom),(int)(Page.Height*zoom));
                using(var ghost=new ImageAttributes()){
                    // Each channel becomes an offset minus a fraction of itself. White maps to
                    // about (38, 35, 31), the same as the sheet fill below, and black maps to
                    // about (214, 206, 195).
                    ghost.SetColorMatrix(new ColorMatrix(new[]{
                        new[]{-.69f,0,0,0,0},
                        new[]{0,-.671f,0,0,0},
                        new[]{0,0,-.643f,0,0},
                        new[]{0,0,0,1f,0},
                        new[]{.839f,.808f,.765f,0,1}}));
                    using(var sheet=new SolidBrush(Color.FromArgb(38,35,31)))e.Graphics.FillRectangle(sheet,target);
                    e.Graphics.DrawImage(Page,target,0,0,Page.Width,Page.Height,GraphicsUnit.Pixel,ghost);
                }
                using(var p=new Pen(Palette.Create(true).Border))e.Graphics.DrawRectangle(p,target);
            }
        }
    }
}
