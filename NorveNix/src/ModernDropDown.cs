using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NorveNix
{
    /// <summary>
    /// A flat drop-down: mainButton shows the selected item and, when clicked, lists the items in a
    /// menu; picking one selects it. Setting SelectedIndex always raises SelectedIndexChanged, even
    /// for the same index, because callers refill Items in place and select 0 again.
    /// </summary>
    public class ModernDropDown : UserControl
    {
        public Button mainButton;
        private readonly ContextMenuStrip itemsMenu = new ContextMenuStrip();
        private List<string> items = new List<string>();
        private int selectedIndex = -1;

        public event EventHandler SelectedIndexChanged;

        public ModernDropDown()
        {
            mainButton = new Button
            {
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 32, 37),
                ForeColor = Color.FromArgb(220, 221, 222),
                TextAlign = ContentAlignment.MiddleLeft
            };
            mainButton.FlatAppearance.BorderSize = 0;
            mainButton.Click += (s, e) => ShowItems();
            Controls.Add(mainButton);
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<string> Items
        {
            get => items;
            set
            {
                items = value ?? new List<string>();
                selectedIndex = -1;
                mainButton.Text = "";
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                selectedIndex = value;
                mainButton.Text = SelectedItem ?? "";
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string? SelectedItem => selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null;

        private void ShowItems()
        {
            itemsMenu.Items.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                itemsMenu.Items.Add(items[i], null, (s, e) => SelectedIndex = index);
            }
            itemsMenu.Show(mainButton, new Point(0, mainButton.Height));
        }
    }
}
