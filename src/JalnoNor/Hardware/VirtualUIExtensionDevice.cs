/*
 * Simulates a UI extension display by opening a 480 by 320 window on its own thread and answering
 * the device-level property queries. The quantity list holds one page quantity per widget slot
 * plus the device quantity at the end. Only the device quantity answers reads and writes; the page
 * quantities throw if either of their handlers is reached.
 */
using System;
using System.Drawing;
using System.Threading;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Hardware
{
    public class VirtualUIExtensionDevice : VirtualPhysInstrumentDevice
    {
        //Check for the page in which the device in inserted it
        int pagesCount = 0;
        int currentPage = -1;

        public AVREEPROM EEPROM { get; private set; } = new AVREEPROM("VirtualUIExtensionDevice_EEPROM");

        public override void SaveSession(ushort sessionID)
        {
        }

        public class ExtWidget { 
            //Custom left, top, width and height position and size
            public int Left;
            public int Top, Width, Height;

            internal void RemoveQuantity(LoggerQuantity loggerQuantity,string msg)
            {
            }

            internal void SetQuantity(LoggerQuantity loggerQuantity,string msg)
            {
            }

            internal void SetValue(string prop, string value)
            {
            }

            internal void SizeChanged()
            {
            }
        }

        public class ExtWidgetHolder
        {
            public ExtWidget[] Widgets = new ExtWidget[4];
            public int WidgetsCount = 0;
        }

        ExtWidgetHolder[] Pages = new ExtWidgetHolder[4];

        public class LivePlotsExt : ExtWidget { //Plot Device reference point

        }
        public VirtualUIExtensionDevice() : base("UI Extension Device")
        {
            System.Windows.Forms.Form? vExt = null;
            // The form gets a dedicated thread because Application.Run blocks while it pumps the
            // form's messages until the form closes. The EEPROM is opened on that same thread
            // before the window appears.
            Thread uiThread = new Thread(() => {
                EEPROM.begin();
                EEPROM.read(0);

                vExt = new System.Windows.Forms.Form();
                vExt.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                vExt.Location = new Point(0, 0);
                vExt.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                vExt.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;

                vExt.Size = new Size(480, 320); //virtual size
                vExt.TopMost = true;
                System.Windows.Forms.Application.Run(vExt);
            });
            // A background thread does not keep the process alive once the foreground threads
            // finish.
            uiThread.IsBackground = true;
            uiThread.Start();

            // One slot per widget plus one for the device quantity, which goes at the last index.
            Qs = new VirtualMultiserialClientQuantity[QUICom.SentBytePE.ExtWidgetsMax + 1];
            VirtualMultiserialClientQuantity Q2 = new(ClassIDs.Defined.UIExtensionDevice, 0);

            Qs[^1] = Q2;

            Q2.OnGetProperty = (s, e) => {
                switch (e.Property)
                {
                    case "q count":
                        return QUICom.SentBytePE.ExtWidgetsMax + "";
                    // Width and height match the 480 by 320 size given to the form.
                    case "width":
                        return "480";
                    case "height":
                        return "320";
                    default: return "";
                }
            };
            // The page and widget commands UIExtension sends ("p", "w") are accepted.
            Q2.OnSetProperty = (s, e) => true;
            for (int i = 0; i < QUICom.SentBytePE.ExtWidgetsMax; i++)
            {
                VirtualMultiserialClientQuantity Q1 = new(ClassIDs.Defined.UIExtensionPage, 0);

                Qs[i] = Q1;

                Q1.OnGetProperty = (s, e) => {
                    throw new Exception("This should never be called");
                };

                Q1.OnSetProperty = (s, e) => {
                    throw new Exception("This should never be called");
                };
            }
        }
    }
}
