/*
 * Dialog that lets the user choose which collected domains and IPv4 addresses to add to routing,
 * the scheme that receives them (a new one or an existing one), and the rule inside it (a new rule
 * with an action, or an existing rule). The constructor builds the controls, fills the scheme list
 * and wires every change to UpdateSchemeRules or UpdateState, which keep the radio choices,
 * enabled flags, the rule list and the Add button consistent. After the dialog closes with OK, the
 * caller reads the answers from the public properties. The internal static helpers expose the same
 * decisions to self-tests without showing a window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Jalvirio.UI;

internal sealed class Traffic2RoutingRuleTargetForm : ThemedForm
{
	private readonly ThemedCheckBox domainsCheckBox;

	private readonly ThemedList domainsListBox;

	private readonly IReadOnlyList<string> sourceDomains;

	private IReadOnlyList<string> selectedDomains;

	private readonly ThemedCheckBox ipsCheckBox;

	private readonly ThemedList ipsListBox;

	private readonly IReadOnlyList<RoutingSchemeInfo> schemes;

	private readonly ThemedRadioButton newSchemeButton;

	private readonly ThemedTextBox newSchemeNameBox;

	private readonly ThemedRadioButton existingSchemeButton;

	private readonly ThemedComboBox existingSchemeCombo;

	private readonly ThemedRadioButton newRuleButton;

	private readonly ThemedTextBox newRuleNameBox;

	private readonly ThemedComboBox actionBox;

	private readonly ThemedRadioButton existingRuleButton;

	private readonly ThemedComboBox existingRuleCombo;

	private readonly ThemedButton addButton;

	public bool IncludeDomains => domainsCheckBox.Checked;

	/// <summary>
	/// Holds the normalized domain list from the constructor and is reset by UpdateDomainItems; it
	/// does not depend on the check box.
	/// </summary>
	public IReadOnlyList<string> SelectedDomains => selectedDomains;

	public bool IncludeIPs => ipsCheckBox.Checked;

	public bool UseNewScheme => newSchemeButton?.Checked ?? false;

	public string NewSchemeName => newSchemeNameBox?.Text.Trim() ?? string.Empty;

	public RoutingSchemeInfo? SelectedScheme => (existingSchemeCombo?.SelectedItem as SchemeItem)?.Scheme;

	/// <summary>
	/// Returns 0 when the new-rule option is chosen or when no real rule (only a group header or
	/// nothing) is selected, so callers should treat 0 as "no existing rule".
	/// </summary>
	public int SelectedRuleID
	{
		get
		{
			if (existingRuleButton.Checked && existingRuleCombo.SelectedItem is RuleItem ruleItem)
			{
				return ruleItem.RuleID;
			}
			return 0;
		}
	}

	public string NewRuleName => newRuleNameBox.Text.Trim();

	/// <summary>
	/// Maps the displayed action to its stored value; any text other than the direct and block
	/// captions, including an empty selection, becomes "tunnel".
	/// </summary>
	public string NewRuleAction => ActionValue(actionBox.SelectedItem?.ToString() ?? string.Empty);

	public Traffic2RoutingRuleTargetForm(IReadOnlyList<RoutingSchemeInfo> schemes, IReadOnlyList<string> domains, IReadOnlyList<string> ips, UiThemePalette? palette = null)
		: this(schemes, domains, ips, includeIPsByDefault: true, palette)
	{
	}

	/// <summary>
	/// Uses the fixed dialog title and turns off the second-level-domain option, so the dialog
	/// keeps the shorter 610-pixel height.
	/// </summary>
	public Traffic2RoutingRuleTargetForm(IReadOnlyList<RoutingSchemeInfo> schemes, IReadOnlyList<string> domains, IReadOnlyList<string> ips, bool includeIPsByDefault, UiThemePalette? palette = null)
		: this(schemes, domains, ips, "Добавление доменов и IP-адресов", includeIPsByDefault, showOnlySecondLevelDomainsOption: false, onlySecondLevelDomainsByDefault: false, palette)
	{
	}

	private Traffic2RoutingRuleTargetForm(IReadOnlyList<RoutingSchemeInfo> schemes, IReadOnlyList<string> domains, IReadOnlyList<string> ips, string title, bool includeIPsByDefault, bool showOnlySecondLevelDomainsOption, bool onlySecondLevelDomainsByDefault, UiThemePalette? palette = null)
	{
		this.schemes = schemes;
		sourceDomains = BuildDomains(domains, onlySecondLevelDomains: false);
		selectedDomains = sourceDomains;
		Text = title;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		// The optional second-level-domain row adds 30 pixels of height.
		ClientSize = new Size(700, showOnlySecondLevelDomainsOption ? 640 : 610);
		ThemedTableLayoutPanel layout = new ThemedTableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 10,
			Padding = new Padding(12)
		};
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		// Row 1 has zero height and stays empty, because the row counter below skips it.
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
		// Rows 2 and 4 hold the domain and IP lists and split the leftover height evenly; all
		// other rows size to their content.
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		domainsCheckBox = new ThemedCheckBox
		{
			AutoSize = true,
			Text = "Домены:",
			Checked = sourceDomains.Count > 0,
			Enabled = sourceDomains.Count > 0
		};
		domainsListBox = new ThemedList
		{
			Dock = DockStyle.Fill,
			Enabled = sourceDomains.Count > 0
		};
		UpdateDomainItems();
		ipsCheckBox = new ThemedCheckBox
		{
			AutoSize = true,
			Text = "IPv4-адреса:",
			Checked = ShouldCheckIPsByDefaultForSelfTest(includeIPsByDefault, ips.Count),
			Enabled = ips.Count > 0
		};
		ipsListBox = new ThemedList
		{
			Dock = DockStyle.Fill,
			Enabled = ips.Count > 0
		};
		// IPs are shown sorted case-insensitively, which does not change the order in the caller's
		// list.
		ipsListBox.SetItems(ips.OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase).Cast<object>().ToList());
		int row = 0;
		layout.Controls.Add(domainsCheckBox, 0, row++);
		row++;
		layout.Controls.Add(domainsListBox, 0, row++);
		layout.Controls.Add(ipsCheckBox, 0, row++);
		layout.Controls.Add(ipsListBox, 0, row++);
		layout.Controls.Add(new ThemedLabel
		{
			AutoSize = true,
			Margin = new Padding(0, 10, 0, 4),
			Text = "Схема маршрутизации"
		}, 0, row++);
		newSchemeButton = new ThemedRadioButton
		{
			AutoSize = true,
			Text = "В новую схему:",
			Checked = true
		};
		newSchemeNameBox = new ThemedTextBox
		{
			Dock = DockStyle.Fill, Text = BuildDefaultSchemeName(schemes)
		};
		existingSchemeButton = new ThemedRadioButton
		{
			AutoSize = true,
			Text = "В существующую схему:"
		};
		existingSchemeCombo = new ThemedComboBox
		{
			Dock = DockStyle.Fill
		};
		foreach (RoutingSchemeInfo scheme in schemes)
		{
			existingSchemeCombo.Items.Add(new SchemeItem(scheme));
		}
		if (existingSchemeCombo.Items.Count > 0)
		{
			// The SelectedIndexChanged handler is attached later, so this selection does not load
			// any rules; UpdateSchemeRules at the end of the constructor does that.
			existingSchemeCombo.SelectedIndex = 0;
		}
		else
		{
			existingSchemeButton.Enabled = false;
			existingSchemeCombo.Enabled = false;
		}
		// CreateSchemeRows must run only after the four scheme controls above exist; otherwise it
		// throws.
		layout.Controls.Add(CreateSchemeRows(), 0, row++);
		layout.Controls.Add(new ThemedLabel
		{
			AutoSize = true,
			Margin = new Padding(0, 10, 0, 4),
			Text = "Правило маршрутизации"
		}, 0, row++);
		newRuleButton = new ThemedRadioButton
		{
			AutoSize = true,
			Text = "В новое правило:",
			Checked = true
		};
		newRuleNameBox = new ThemedTextBox
		{
			Dock = DockStyle.Fill
		};
		actionBox = new ThemedComboBox
		{
			Width = 120
		};
		// The combo items come from the same captions that ActionValue maps back to stored values,
		// so the two lists must stay in step.
		foreach (string item in BuildActionValuesForSelfTest())
		{
			actionBox.Items.Add(item);
		}
		actionBox.SelectedIndex = 0;
		existingRuleButton = new ThemedRadioButton
		{
			AutoSize = true,
			Text = "В существующее правило:"
		};
		existingRuleCombo = new ThemedComboBox
		{
			Dock = DockStyle.Fill
		};
		// Fills with an empty list, so the combo starts empty and the existing-rule option starts
		// disabled; real rules come once an existing scheme is chosen.
		FillExistingRuleCombo(Array.Empty<ExclusionRuleInfo>());
		if (HasSelectableRule(existingRuleCombo))
		{
			SelectFirstExistingRule();
		}
		else
		{
			existingRuleButton.Enabled = false;
			existingRuleCombo.Enabled = false;
		}
		layout.Controls.Add(CreateTargetRows(), 0, row++);
		addButton = new ThemedButton
		{
			Text = "Добавить",
			Width = 100,
			DialogResult = DialogResult.OK
		};
		ThemedButton cancelButton = new ThemedButton
		{
			Text = "Отмена",
			Width = 90,
			DialogResult = DialogResult.Cancel
		};
		ThemedFlowLayoutPanel buttonPanel = new ThemedFlowLayoutPanel
		{
			AutoSize = true,
			Anchor = AnchorStyles.None,
			FlowDirection = FlowDirection.LeftToRight
		};
		buttonPanel.Controls.Add(addButton);
		buttonPanel.Controls.Add(cancelButton);
		layout.Controls.Add(buttonPanel, 0, row);
		domainsCheckBox.CheckedChanged += (_, _) => UpdateState();
		ipsCheckBox.CheckedChanged += (_, _) => UpdateState();
		newSchemeButton.CheckedChanged += (_, _) => UpdateState();
		existingSchemeButton.CheckedChanged += (_, _) => UpdateState();
		newSchemeNameBox.TextChanged += (_, _) => UpdateState();
		existingSchemeCombo.SelectedIndexChanged += (_, _) => UpdateSchemeRules();
		newRuleButton.CheckedChanged += (_, _) => UpdateState();
		existingRuleButton.CheckedChanged += (_, _) => UpdateState();
		newRuleNameBox.TextChanged += (_, _) => UpdateState();
		existingRuleCombo.SelectedIndexChanged += (_, _) => HandleExistingRuleSelectionChanged();
		AcceptButton = addButton;
		CancelButton = cancelButton;
		Controls.Add(layout);
		ThemedWindow.Apply(this, palette ?? UiThemes.Get(UiPreferencesStore.Load().Theme));
		// The rule controls and the Add state are set only after the theme is applied and all
		// controls are in place.
		UpdateSchemeRules();
		UpdateState();
	}

	internal static IReadOnlyList<string> BuildActionValuesForSelfTest()
	{
		return new[] { "В туннель", "Напрямую", "Блокировать" };
	}

	/// <summary>
	/// Example: includeIPsByDefault true with 3 IPs gives true; with 0 IPs, or with the flag false,
	/// it gives false.
	/// </summary>
	internal static bool ShouldCheckIPsByDefaultForSelfTest(bool includeIPsByDefault, int ipCount)
	{
		if (includeIPsByDefault)
		{
			return ipCount > 0;
		}
		return false;
	}

	/// <summary>
	/// Domains are normalized by SettingsForm.NormalizeTraffic2RoutingDomains; the second-level
	/// flag does not change the result here.
	/// </summary>
	private static IReadOnlyList<string> BuildDomains(IReadOnlyList<string> domains, bool onlySecondLevelDomains)
	{
		return SettingsForm.NormalizeTraffic2RoutingDomains(domains);
	}

	private void UpdateDomainItems()
	{
		selectedDomains = sourceDomains;
		domainsListBox.SetItems(selectedDomains.OrderBy(domain => domain, StringComparer.OrdinalIgnoreCase).Cast<object>().ToList());
	}

	internal static IReadOnlyList<string> BuildExistingRuleItemsForSelfTest(IReadOnlyList<ExclusionRuleInfo> rules)
	{
		return BuildExistingRuleItems(rules).Select(item => item.ToString() ?? string.Empty).ToList();
	}

	/// <summary>
	/// Builds one sample rule per action and reports whether the item with the given text is a
	/// selectable rule rather than a group header; First throws if no item has that text.
	/// </summary>
	internal static bool IsExistingRuleItemSelectableForSelfTest(string itemText)
	{
		return BuildExistingRuleItems(new[]
		{
			new ExclusionRuleInfo
			{
				Id = 1,
				Name = "Tunnel",
				Action = "tunnel"
			},
			new ExclusionRuleInfo
			{
				Id = 2,
				Name = "Direct",
				Action = "direct"
			},
			new ExclusionRuleInfo
			{
				Id = 3,
				Name = "Block",
				Action = "block"
			}
		}).First(item => item.ToString() == itemText) is RuleItem;
	}

	/// <summary>
	/// Example: neither domains nor IPs gives false; an existing rule gives true only if a real
	/// rule is selected; a new rule named "  " gives false because whitespace counts as blank.
	/// </summary>
	internal static bool ShouldEnableAddForSelfTest(bool includeDomains, bool includeIPs, bool useNewRule, string newRuleName, bool existingRuleSelected)
	{
		if (!includeDomains && !includeIPs)
		{
			return false;
		}
		if (!useNewRule)
		{
			return existingRuleSelected;
		}
		return !string.IsNullOrWhiteSpace(newRuleName);
	}

	/// <summary>
	/// A new scheme with a blank name blocks Add. A new scheme also has no existing rules, so
	/// existingRuleSelected is forced to false and only a named new rule can pass.
	/// </summary>
	internal static bool ShouldEnableAddWithSchemeForSelfTest(bool includeDomains, bool includeIPs, bool useNewScheme, string newSchemeName, bool useNewRule, string newRuleName, bool existingRuleSelected)
	{
		if (useNewScheme && string.IsNullOrWhiteSpace(newSchemeName))
		{
			return false;
		}
		return ShouldEnableAddForSelfTest(includeDomains, includeIPs, useNewRule, newRuleName, !useNewScheme && existingRuleSelected);
	}

	/// <summary>
	/// Builds a real form with one sample domain, one sample IP and the dark palette, switches the
	/// scheme option, and reports the state of the existing-rule combo as a pipe-separated string.
	/// </summary>
	internal static string BuildRuleTargetStateForSelfTest(IReadOnlyList<RoutingSchemeInfo> schemes, bool useNewScheme)
	{
		using var form = new Traffic2RoutingRuleTargetForm(schemes, new[] { "example.com" }, new[] { "198.51.100.10" }, UiThemes.Dark);
		form.newSchemeButton.Checked = useNewScheme;
		form.existingSchemeButton.Checked = !useNewScheme;
		form.UpdateState();
		return $"ExistingRuleItems={form.existingRuleCombo.Items.Count}|SelectedRuleText={form.existingRuleCombo.Text}|ExistingRuleEnabled={form.existingRuleCombo.Enabled}";
	}

	private Control CreateSchemeRows()
	{
		if (newSchemeButton == null || newSchemeNameBox == null || existingSchemeButton == null || existingSchemeCombo == null)
		{
			throw new InvalidOperationException("Элементы выбора схемы не созданы.");
		}
		ThemedTableLayoutPanel layout = new ThemedTableLayoutPanel
		{
			AutoSize = true,
			Dock = DockStyle.Top,
			ColumnCount = 2,
			RowCount = 2
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.Controls.Add(newSchemeButton, 0, 0);
		layout.Controls.Add(newSchemeNameBox, 1, 0);
		layout.Controls.Add(existingSchemeButton, 0, 1);
		layout.Controls.Add(existingSchemeCombo, 1, 1);
		return layout;
	}

	private Control CreateTargetRows()
	{
		ThemedTableLayoutPanel layout = new ThemedTableLayoutPanel
		{
			AutoSize = true,
			Dock = DockStyle.Top,
			ColumnCount = 4,
			RowCount = 2
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.Controls.Add(newRuleButton, 0, 0);
		layout.Controls.Add(newRuleNameBox, 1, 0);
		layout.Controls.Add(new ThemedLabel
		{
			AutoSize = true,
			Margin = new Padding(8, 5, 4, 0),
			Text = "Действие:"
		}, 2, 0);
		layout.Controls.Add(actionBox, 3, 0);
		layout.Controls.Add(existingRuleButton, 0, 1);
		layout.Controls.Add(existingRuleCombo, 1, 1);
		layout.SetColumnSpan(existingRuleCombo, 3);
		return layout;
	}

	/// <summary>
	/// Handles every option change, so it must run safely many times. Choosing a new scheme forces
	/// the new-rule option and empties the rule list. Switching back to an existing scheme refills
	/// the list only when it is empty. Changing the combo's SelectedIndex raises
	/// SelectedIndexChanged, which calls UpdateState again through
	/// HandleExistingRuleSelectionChanged.
	/// </summary>
	private void UpdateState()
	{
		bool useNewScheme = newSchemeButton?.Checked ?? false;
		if (useNewScheme && existingRuleButton.Checked)
		{
			newRuleButton.Checked = true;
		}
		if (useNewScheme)
		{
			ClearExistingRuleCombo();
		}
		else if (existingRuleCombo.Items.Count == 0 && SelectedScheme != null)
		{
			FillExistingRuleCombo(SelectedScheme.Rules);
			if (HasSelectableRule(existingRuleCombo))
			{
				SelectFirstExistingRule();
			}
		}
		domainsListBox.Enabled = domainsCheckBox.Checked;
		ipsListBox.Enabled = ipsCheckBox.Checked;
		if (newSchemeNameBox != null)
		{
			newSchemeNameBox.Enabled = useNewScheme;
		}
		if (existingSchemeCombo != null)
		{
			existingSchemeCombo.Enabled = !useNewScheme && existingSchemeCombo.Items.Count > 0;
		}
		newRuleNameBox.Enabled = newRuleButton.Checked;
		actionBox.Enabled = newRuleButton.Checked;
		existingRuleButton.Enabled = !useNewScheme && existingRuleCombo.Items.Count > 0;
		existingRuleCombo.Enabled = !useNewScheme && existingRuleButton.Checked && existingRuleCombo.Items.Count > 0;
		// Keeps the existing-rule option from pointing at a group header or at nothing while real
		// rules are available.
		if (existingRuleButton.Checked && !(existingRuleCombo.SelectedItem is RuleItem))
		{
			SelectFirstExistingRule();
		}
		// The Add state uses the same static rules as the self-tests, so UI behavior and tests
		// cannot drift apart.
		addButton.Enabled = newSchemeButton == null ? ShouldEnableAddForSelfTest(domainsCheckBox.Checked, ipsCheckBox.Checked, newRuleButton.Checked, newRuleNameBox.Text, existingRuleCombo.SelectedItem is RuleItem) : ShouldEnableAddWithSchemeForSelfTest(domainsCheckBox.Checked, ipsCheckBox.Checked, useNewScheme, NewSchemeName, newRuleButton.Checked, newRuleNameBox.Text, existingRuleCombo.SelectedItem is RuleItem);
	}

	/// <summary>
	/// Runs when the selected scheme changes and once at the end of the constructor. It rebuilds
	/// the rule list from the chosen scheme (empty when no scheme is selected), selects its first
	/// real rule, and clears the new-rule name before UpdateState recomputes the controls.
	/// </summary>
	private void UpdateSchemeRules()
	{
		if (newSchemeButton?.Checked ?? false)
		{
			ClearExistingRuleCombo();
			newRuleNameBox.Text = string.Empty;
			UpdateState();
			return;
		}
		List<ExclusionRuleInfo> rules = SelectedScheme?.Rules ?? new List<ExclusionRuleInfo>();
		existingRuleCombo.Items.Clear();
		FillExistingRuleCombo(rules);
		if (HasSelectableRule(existingRuleCombo))
		{
			SelectFirstExistingRule();
		}
		newRuleNameBox.Text = string.Empty;
		UpdateState();
	}

	/// <summary>
	/// Resetting Text and SelectedIndex as well as the items leaves no stale caption showing in the
	/// combo.
	/// </summary>
	private void ClearExistingRuleCombo()
	{
		existingRuleCombo.Items.Clear();
		existingRuleCombo.Text = string.Empty;
		existingRuleCombo.SelectedIndex = -1;
	}

	/// <summary>
	/// Picking a group header redirects the selection to the first real rule in the whole list, not
	/// to the first rule under that header.
	/// </summary>
	private void HandleExistingRuleSelectionChanged()
	{
		if (!(existingRuleCombo.SelectedItem is RuleItem))
		{
			SelectFirstExistingRule();
		}
		UpdateState();
	}

	/// <summary>
	/// Appends items and does not clear the combo first; callers clear it before refilling.
	/// </summary>
	private void FillExistingRuleCombo(IReadOnlyList<ExclusionRuleInfo> rules)
	{
		foreach (object item in BuildExistingRuleItems(rules))
		{
			existingRuleCombo.Items.Add(item);
		}
	}

	private void SelectFirstExistingRule()
	{
		for (int i = 0; i < existingRuleCombo.Items.Count; i++)
		{
			if (existingRuleCombo.Items[i] is RuleItem)
			{
				existingRuleCombo.SelectedIndex = i;
				break;
			}
		}
	}

	private static bool HasSelectableRule(ComboBox combo)
	{
		return combo.Items.Cast<object>().Any(item => item is RuleItem);
	}

	/// <summary>
	/// Groups always appear in the order tunnel, direct, block, and empty groups are left out.
	/// Example: rules {1 "A" tunnel, 2 "B" block} give four items: tunnel header, "[В туннель] A",
	/// block header, "[Блокировать] B".
	/// </summary>
	private static IReadOnlyList<object> BuildExistingRuleItems(IReadOnlyList<ExclusionRuleInfo> rules)
	{
		List<object> items = new List<object>();
		AddExistingRuleGroup(items, rules, "tunnel", "В туннель");
		AddExistingRuleGroup(items, rules, "direct", "Напрямую");
		AddExistingRuleGroup(items, rules, "block", "Блокировать");
		return items;
	}

	private static void AddExistingRuleGroup(List<object> items, IReadOnlyList<ExclusionRuleInfo> rules, string action, string title)
	{
		// Action matching is ordinal and case-sensitive, so a rule whose action is "Tunnel" or any
		// other value appears in no group and cannot be chosen.
		List<ExclusionRuleInfo> groupRules = rules.Where(rule => string.Equals(rule.Action, action, StringComparison.Ordinal)).ToList();
		if (groupRules.Count != 0)
		{
			// The header is a disabled item, not a RuleItem, so the RuleItem checks skip it.
			items.Add(new RuleGroupItem("—————————— " + title + " ——————————"));
			foreach (ExclusionRuleInfo rule in groupRules)
			{
				items.Add(new RuleItem(rule.Id, "[" + title + "] " + rule.Name));
			}
		}
	}

	private static string ActionValue(string text)
	{
		return text switch
		{
			"Напрямую" => "direct", 
			"Блокировать" => "block", 
			_ => "tunnel", 
		};
	}

	/// <summary>
	/// Names are compared case-insensitively. Example: if the base name and "… 2" already exist,
	/// the loop returns "… 3". The loop ends because the set of names is finite.
	/// </summary>
	private static string BuildDefaultSchemeName(IReadOnlyList<RoutingSchemeInfo> schemes)
	{
		HashSet<string> existingNames = new HashSet<string>(schemes.Select(scheme => scheme.Name), StringComparer.OrdinalIgnoreCase);
		if (!existingNames.Contains("Браузерный отчёт"))
		{
			return "Браузерный отчёт";
		}
		for (int counter = 2; ; counter++)
		{
			string candidate = $"Браузерный отчёт {counter}";
			if (!existingNames.Contains(candidate))
			{
				return candidate;
			}
		}
	}

	/// <summary>
	/// The combo shows each scheme by its name through ToString, and SelectedScheme reads the
	/// scheme back from this wrapper.
	/// </summary>
	private sealed class SchemeItem
	{
		public RoutingSchemeInfo Scheme { get; }

		public SchemeItem(RoutingSchemeInfo scheme)
		{
			Scheme = scheme;
		}

		public override string ToString()
		{
			return Scheme.Name;
		}
	}

	/// <summary>
	/// Only items of this type count as selectable rules in HasSelectableRule,
	/// SelectFirstExistingRule and the Add check.
	/// </summary>
	private sealed class RuleItem
	{
		public int RuleID { get; }

		private string Text { get; }

		public RuleItem(int ruleID, string text)
		{
			RuleID = ruleID;
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Group header that carries only display text and no rule id.
	/// </summary>
	private sealed class RuleGroupItem : IThemedComboBoxDisabledItem
	{
		private string Text { get; }

		public RuleGroupItem(string text)
		{
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
