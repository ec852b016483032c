using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DalteRix.Core;

namespace DalteRix.UI
{
    /// <summary>
    /// Многострочное поле только для чтения для текста сообщения и записей в лентах.
    /// Ссылки в тексте помечаются и открываются кликом или клавишей Enter, когда
    /// курсор или выделение стоит на ссылке.
    /// Позиции ссылок берутся из текста, который написал HtmlToText.
    /// </summary>
    public sealed class MessageView : RichTextBox
    {
        const int EM_SETCHARFORMAT = 0x0444;
        const int SCF_SELECTION = 0x0001;
        const uint CFM_LINK = 0x00000020;
        const uint CFE_LINK = 0x00000020;

        /// <summary>Что «открыть ссылку» делает с ней — по умолчанию запускает
        /// браузер; владелец поля может это заменить.</summary>
        public Action<string> OpenLink { get; set; }
        readonly List<LinkSpan> spans = new List<LinkSpan>();

        public MessageView()
        {
            ReadOnly = true;
            // Link formatting comes only from the spans given to SetMessage. Automatic URL
            // detection would add links that have no span here.
            DetectUrls = false;
            HideSelection = false;
            WordWrap = true;
            ScrollBars = RichTextBoxScrollBars.Vertical;
            BorderStyle = BorderStyle.Fixed3D;
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            Dock = DockStyle.Fill;
            ShortcutsEnabled = true;
            TabStop = true;
            LinkClicked += (_, _) =>
            {
                // The link is found from the mouse position, not from the event text, so the URL
                // always comes from the span list.
                int i = GetCharIndexFromPosition(PointToClient(Cursor.Position));
                LinkSpan l = SpanAt(i);
                if (l != null) Open(l.Url);
            };
        }

        /// <summary>Текст и его ссылки; позиции ссылок — в символах текста,
        /// без разметки.</summary>
        public void SetMessage(string text, IEnumerable<LinkSpan> links)
        {
            spans.Clear();
            // Dropping a deferred message keeps it from replacing this one once the handle
            // appears.
            pending = null;
            Text = text;
            // RichTextBox хранит перевод строки одним символом, без '\r' —
            // пересчитать позиции, иначе ссылка встанет не туда
            if (links != null && IsHandleCreated)
            {
                // pos[i] is the number of '\r' before index i. For "a\r\nb", pos is [0,0,1,1,1],
                // so a link at 3 of length 1 lands at 2..3 in the control.
                var pos = new int[text.Length + 1];                // текст → RichTextBox
                for (int i = 0, at = 0; i <= text.Length; i++)
                { pos[i] = at; if (i < text.Length && text[i] == '\r') at++; }
                foreach (var l in links)
                {
                    // Out-of-range or empty links are skipped, which also keeps pos from being
                    // indexed past its end.
                    if (l.Start < 0 || l.Start + l.Length > text.Length || l.Length <= 0) continue;
                    int s = l.Start - pos[l.Start];
                    int e = l.Start + l.Length - pos[l.Start + l.Length];
                    spans.Add(new LinkSpan { Start = s, Length = e - s, Url = l.Url });
                    MarkLink(s, e - s);
                }
            }
            else if (links != null)
                // дескриптора нет: помечать ссылки рано — отложить до его создания
                pending = (text, links.ToList());
            // MarkLink leaves the last link selected, so the caret goes back to the start.
            Select(0, 0);
        }

        (string text, List<LinkSpan> spans)? pending;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // pending is cleared first so that the call below takes the marking branch instead of
            // deferring again.
            if (pending is { } p) { pending = null; SetMessage(p.text, p.spans); }
        }

        /// <summary>Пометка ссылки сообщением EM_SETCHARFORMAT для выделения.</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern nint SendMessage(nint hwnd, int msg, nint wParam, ref CHARFORMAT2W lParam);

        void MarkLink(int start, int length)
        {
            try
            {
                // SCF_SELECTION applies the format to the current selection, so the selection has
                // to be set first.
                Select(start, length);
                // cbSize tells the control which structure it receives. With only CFM_LINK in the
                // mask, the other fields are ignored.
                var cf = new CHARFORMAT2W { cbSize = Marshal.SizeOf<CHARFORMAT2W>(), dwMask = CFM_LINK, dwEffects = CFE_LINK, szFaceName = "" };
                SendMessage(Handle, EM_SETCHARFORMAT, SCF_SELECTION, ref cf);
            }
            catch (Exception ex) { Log.Error("Ссылка в тексте письма", ex); }
        }

        /// <summary>Ссылка, в которой стоит позиция, а если такой нет — ссылка,
        /// которая кончается ровно на этой позиции.</summary>
        public LinkSpan SpanAt(int pos) =>
            spans.FirstOrDefault(s => pos >= s.Start && pos < s.Start + s.Length) ??
            spans.FirstOrDefault(s => pos == s.Start + s.Length && pos > 0);

        /// <summary>Ссылка, которой достанется Enter: ссылка у начала выделения,
        /// а иначе — первая ссылка, задетая выделением.</summary>
        public LinkSpan CurrentLink
        {
            get
            {
                // A caret just past a link's last character still counts, through SpanAt's second
                // match.
                var l = SpanAt(SelectionStart);
                if (l != null) return l;
                if (SelectionLength <= 0) return null;
                // Overlap test: a selection with start 5 and length 4 picks a link starting at 8
                // but not one starting at 9.
                return spans.FirstOrDefault(s => s.Start < SelectionStart + SelectionLength && s.Start + s.Length > SelectionStart);
            }
        }

        public bool HasLinks => spans.Count > 0;

        void Open(string url)
        {
            if (OpenLink != null) OpenLink(url);
            else OpenInBrowser(url);
        }

        /// <summary>Открывает веб- или почтовую ссылку через оболочку — программой по умолчанию.</summary>
        public static void OpenInBrowser(string url)
        {
            // Only absolute http, https and mailto addresses open. Anything else returns without a
            // message.
            if (!IsWebOrMailLink(url, out Uri uri)) return;
            // Shell execution is what hands a URL to the default program. AbsoluteUri passes the
            // parsed, trimmed form.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Открытие ссылки", ex); }
        }

        static bool IsWebOrMailLink(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto) return false;
            uri = u;
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only a bare Enter opens a link. With modifiers, or away from a link, the key goes on
            // as usual.
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                LinkSpan l = CurrentLink;
                if (l != null)
                { e.Handled = e.SuppressKeyPress = true; Open(l.Url); return; }
            }
            base.OnKeyDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Enter на ссылке обрабатывает поле, а не форма
            return keyData == Keys.Enter && CurrentLink != null || base.IsInputKey(keyData);
        }

        /// <summary>Формат символов для EM_SETCHARFORMAT.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CHARFORMAT2W
        {
            /// <summary>
            /// Field order and sizes must mirror the native CHARFORMAT2W layout, since cbSize is
            /// taken from this struct.
            /// </summary>
            public int cbSize;
            public uint dwMask;
            public uint dwEffects;
            public int yHeight, yOffset, crTextColor;
            public byte bCharSet, bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szFaceName;
            public short wWeight, sSpacing;
            public int crBackColor, lcid, dwReserved;
            public short sStyle, wKerning;
            public byte bUnderlineType, bAnimation, bRevAuthor, bReserved1;
        }
    }
}
