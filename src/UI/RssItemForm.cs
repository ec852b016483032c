/*
 * Shows one feed entry: its details as a list and its text, with links, in a MessageView. The
 * caller supplies callbacks that find a neighbouring entry and delete an entry, and the form never
 * moves through the feed itself. Stepping or deleting replaces item, and ShowItem then redraws the
 * title, the details and the text. Showing an unread entry marks it read, saves the store and
 * refreshes the main window's feed texts.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DalteRix.Core;

namespace DalteRix.UI
{
    /// <summary>
    /// Одна запись ленты: сведения и текст, переход к соседним записям,
    /// удаление и открытие на сайте.
    /// </summary>
    public sealed class RssItemForm : BaseForm
    {
        readonly RssFeed feed;
        RssItem item;
        readonly ListBox info = new ListBox { IntegralHeight = false };
        readonly MessageView text = new MessageView();
        /// <summary>
        /// The direction is +1 for the next entry and -1 for the previous one, and the callback
        /// returns null when there is no entry that way.
        /// </summary>
        readonly Func<RssItem, int, RssItem> neighbor;
        /// <summary>
        /// Returns false when nothing was removed, and a null value turns off the Delete key.
        /// </summary>
        readonly Func<RssItem, bool> delete;

        /// <summary>neighbor — соседняя запись в заданном направлении или null;
        /// delete — удаление записи, если оно разрешено.</summary>
        public RssItemForm(RssFeed feed, RssItem item, Func<RssItem, int, RssItem> neighbor,
            Func<RssItem, bool> delete = null)
        {
            this.delete = delete;
            this.feed = feed;
            this.item = item;
            this.neighbor = neighbor;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;

            Size = new Size(820, 640);

            var fg = new FieldGrid();
            fg.Add("Сведения о записи", info, false, 90);
            fg.Add("Текст записи", text, true);

            var open = Ui.Button("Открыть на сайте (&O)", (_, _) => OpenSite());
            var prev = Ui.Button("Предыдущая (&P)", (_, _) => Step(-1));
            var next = Ui.Button("Следующая (&N)", (_, _) => Step(1));
            var close = Ui.Button("Закрыть", (_, _) => Close());
            fg.AddWide(Ui.ButtonRow(open, prev, next, close));

            Controls.Add(fg);
            // Kept so that HandleEscape can move focus to the site button.
            siteButton = open;
            Ui.AutoTabOrder(this);

            // The first entry is drawn when the form is shown, not in the constructor.
            Shown += (_, _) => { Sounds.Play(SoundEvent.MessageOpen); ShowItem(); };
            FormClosed += (_, _) => Sounds.Play(SoundEvent.MessageClose);
        }

        Button siteButton;

        void ShowItem()
        {
            Text = item.Title + " — " + Ui.AppName;
            info.Items.Clear();
            info.Items.Add("Заголовок: " + item.Title);
            info.Items.Add("Дата: " + Format.LongDate(item.Date));
            info.Items.Add("Лента: " + feed.Name);
            info.SelectedIndex = 0;

            // текст записи вместе с позициями ссылок
            string t;
            var links = new List<LinkSpan>();
            if (!string.IsNullOrWhiteSpace(item.Summary))
            {
                var infos = new List<LinkInfo>();
                // The HTML becomes text while link data goes into infos. The text is passed
                // through Format.WindowsText, and ExtractLinks then gives the final text and fills
                // links with spans counted in that text.
                t = HtmlToText.ExtractLinks(Format.WindowsText(HtmlToText.Convert(item.Summary, infos)), infos, links);
            }
            else t = "";
            // Whitespace-only text is replaced by a hint that points to the site button.
            if (t.Trim().Length == 0)
                t = "Текст записи есть только на сайте. Нажмите «Открыть на сайте».";
            text.SetMessage(t, links);
            text.Focus();

            // отметить запись прочитанной и обновить главное окно
            if (!item.Read)
            {
                item.Read = true;
                RssStore.Save();
                // The owner is preferred, and then any open MainForm. If neither is found, the
                // entry is only saved.
                var main = Owner as MainForm
                           ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                main?.RefreshRssTexts();
            }
        }

        void OpenSite()
        {
            if (string.IsNullOrWhiteSpace(item.Link)) { Say("У записи нет ссылки на сайт"); return; }
            MessageView.OpenInBrowser(item.Link);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Delete удаляет запись и переходит к соседней
            if (keyData == Keys.Delete && delete != null)
            {
                // The neighbour is chosen before delete runs. Deleting the last entry falls back
                // to the previous one, and deleting the only entry leaves null, so the form
                // closes.
                RssItem nb = neighbor(item, 1) ?? neighbor(item, -1);   // следующая, а если её нет — предыдущая
                // If delete refuses, the key is still consumed and the current entry stays on
                // screen.
                if (!delete(item)) return true;
                Sounds.Play(SoundEvent.Delete);
                if (nb == null) { Close(); return true; }
                item = nb; ShowItem();
                Say("Запись удалена. " + item.Title);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void Step(int direction)
        {
            var n = neighbor(item, direction);
            // At either end, item is left as it is and only the message is spoken.
            if (n == null) { Say(direction > 0 ? "Это последняя запись" : "Это первая запись"); return; }
            item = n;
            ShowItem();
        }

        protected override bool HandleEscape(Control active)
        {
            // без закрытия по Escape — из текста уйти на кнопку сайта
            if (AppSettings.Current.CloseMessageOnEscape) { Close(); return true; }
            // With Escape set not to close the form, Escape from the text moves focus to the site
            // button, and it returns true so the key goes no further.
            if (active is TextBoxBase) siteButton?.Focus();
            return true;
        }
    }
}
