/*
 * Renders a persisted marketplace item as bounded display text and lays that text out for the
 * marketplace window. MarketplaceItemDetails.Describe assembles the text line by line from the
 * item's summary, damage, state, affixes and enhancements. For affix modifiers that have a
 * reviewed shape it uses MarketplaceConditionalAffixText; otherwise it uses the game's attribute
 * description API. MarketplaceDetailPages wraps the finished text into lines, pages and a hover
 * preview, and MarketplaceLayout derives a uniform scale and row count from the viewport size.
 * Unsupported or oversized input throws instead of producing partial text.
 */
using Beyond.Plugin.Integration;
using Beyond.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Beyond.Plugin.Runtime {
	/// Turns finite marketplace values into Valheiman's existing affix text,
	/// including reviewed catalogue conditions, triggers and scaled amounts.
	internal static class MarketplaceConditionalAffixText {
		/// Stat whose live text also depends on a linked stat for one subject.
		private const PassiveTree.Stat LinkedStat = (PassiveTree.Stat)127;
		/// Subject that links LinkedStat to LinkedLiveStat.
		private const PassiveTree.Subject LinkingSubject = (PassiveTree.Subject)3;
		/// Stat consulted for live text when the link applies.
		private const PassiveTree.Stat LinkedLiveStat = (PassiveTree.Stat)129;

		/// <summary>
		/// Checks the stat and shape pair against the policy, merges subjects, and rebuilds a
		/// PassiveTree.Mod with its float fields decoded from stored bits. It then returns either
		/// the literal field listing or the game's own head-and-tail clause.
		/// </summary>
		internal static string Describe(MarketplaceItemsModifier value, MarketplaceAffixShape shape) {
			if (!MarketplaceAffixShape616Policy.Allows(value.Stat, shape)) throw MarketplaceItemsCodec.Bad();
			var subjects = value.Subjects;
			if (shape.Subjects.Count > 0) {
				// With no stored subjects, the shape's subjects are used. With exactly the single
				// subject 138, the shape's subjects are appended after it, so [138] with shape
				// subjects [5, 7] becomes [138, 5, 7]. Any other list is kept as stored.
				if (subjects.Length == 0) subjects = shape.Subjects.ToArray();
				else if (subjects.Length == 1 && subjects[0] == 138) subjects = subjects.Concat(shape.Subjects).ToArray();
			}
			// Each gate carries its condition, threshold, subject and trigger over from the shape,
			// so the game's text sees the same conditions the shape holds.
			var mod = new PassiveTree.Mod((PassiveTree.Stat)value.Stat, MarketplaceItemsCodec.Float(value.ValueBits), false) {
				Form = (PassiveTree.Form)value.Form,
				Source = (PassiveTree.Stat)shape.Source,
				From = (PassiveTree.AffixSource)shape.From,
				Per = MarketplaceItemsCodec.Float(shape.PerBits),
				Count = MarketplaceItemsCodec.Float(shape.CountBits),
				Cooldown = MarketplaceItemsCodec.Float(shape.CooldownBits),
				Cap = MarketplaceItemsCodec.Float(shape.CapBits),
				Overs = subjects.Select(subject => (PassiveTree.Subject)subject).ToArray(),
				Gates = shape.Gates.Select(gate => new PassiveTree.Gate((PassiveTree.Condition)gate.When, MarketplaceItemsCodec.Float(gate.ThresholdBits), (PassiveTree.Subject)gate.Over) {
					After = (PassiveTree.Trigger)gate.After
				}).ToArray()
			};
			var normalized = PassiveTree.Attrs.Normalize(mod.Key, mod.Form);
			// The key, its Live and Canon mappings and its normalized key are all tested, so a
			// cooldown or scaling stat reached through any of these aliases still forces literal
			// text.
			var live = UsesLiveText(mod.Key) || UsesLiveText(PassiveTree.Attrs.Live(mod.Key)) || UsesLiveText(PassiveTree.Attrs.Canon(mod.Key)) || UsesLiveText(normalized.Item1);
			// Only when the linked stat is applied over the linking subject does the linked stat's
			// live behaviour also count.
			if (mod.Key == LinkedStat && mod.Overs.Contains(LinkingSubject)) live |= UsesLiveText(LinkedLiveStat);
			// Literal text is also used when a non-default form differs from the native form of
			// the canonical stat. A default form falls through to the game's wording.
			if (live || (mod.Form != default(PassiveTree.Form) && mod.Form != PassiveTree.Attrs.NativeForm(PassiveTree.Attrs.Canon(mod.Key)))) return Literal(mod);
			var head = PassiveTree.StatText.DescribeHead(mod, (Func<string, string>)null);
			var tail = PassiveTree.StatText.DescribeTail(mod);
			// The game's clause is reduced to plain text and then put through the 512-character
			// presentation call, and blank results throw.
			var text = MarketplaceItemsLocalPreview.Plain(PassiveTree.StatText.Clause(head, tail), 4096, true);
			MarketplacePresentation.Plain(text, 512);
			if (string.IsNullOrWhiteSpace(text)) throw MarketplaceItemsCodec.Bad();
			return text;
		}

		/// <summary>
		/// True for skill cooldown stats and for stats whose text scales, which are the stats whose
		/// game text would not stay fixed.
		/// </summary>
		private static bool UsesLiveText(PassiveTree.Stat key) => PassiveTree.SkillCooldown.Is(key) || PassiveTree.StatText.Scales(key);

		/// Spells out every persisted field when the game's text would depend on live state.
		private static string Literal(PassiveTree.Mod value) {
			// Uses the invariant culture and up to six decimals without trailing zeros, so 3f
			// prints as "3" and 0.25f as "0.25".
			string Number(float number) => number.ToString("0.######", CultureInfo.InvariantCulture);
			var name = Enum.GetName(typeof(PassiveTree.Stat), value.Key) ?? throw MarketplaceItemsCodec.Bad();
			// Stats named with a "Pct" suffix and Inc or More forms show as percentages. For
			// example, 0.15 with the Inc form prints "15%".
			var percent = name.EndsWith("Pct", StringComparison.Ordinal) || value.Form == PassiveTree.Form.Inc || value.Form == PassiveTree.Form.More;
			var amount = Number(percent ? value.Value * 100f : value.Value) + (percent ? "%" : "");
			// The "Pct" suffix is stripped before humanizing only when it caused the percentage.
			// Names without it are humanized whole.
			var parts = new List<string> {
				L.Format("{0}: {1}", new object[] { MarketplaceWire.Humanize(percent && name.EndsWith("Pct", StringComparison.Ordinal) ? name.Substring(0, name.Length - 3) : name), amount })
			};
			if (value.Form == PassiveTree.Form.Inc) parts.Add(L.Text("Increased"));
			else if (value.Form == PassiveTree.Form.More) parts.Add(L.Text("More"));
			// Each gate adds one part per non-default field, and a condition also shows its
			// threshold.
			foreach (var gate in value.Gates) {
				if (gate.When != default(PassiveTree.Condition)) parts.Add(L.Format("While {0} ({1})", new object[] { Label(gate.When), Number(gate.Threshold) }));
				if (gate.After != default(PassiveTree.Trigger)) parts.Add(L.Format("After {0}", new object[] { Label(gate.After) }));
				if (gate.Over != default(PassiveTree.Subject)) parts.Add(L.Format("For {0}", new object[] { Label(gate.Over) }));
			}
			// All subjects form a single comma-separated part.
			if (value.Overs.Length != 0) parts.Add(string.Join(", ", value.Overs.Select(over => Label(over))));
			if (value.From != default(PassiveTree.AffixSource)) parts.Add(L.Format("Per {0} {1}", new object[] { Number(value.Per), Label(value.From) }));
			if (value.Source != default(PassiveTree.Stat)) parts.Add(L.Format("Source: {0}", new object[] { Label(value.Source) }));
			if (value.Cooldown != 0f) parts.Add(L.Format("Cooldown: {0} s", new object[] { Number(value.Cooldown) }));
			if (value.Cap != 0f) parts.Add(L.Format("Limit: {0}", new object[] { Number(value.Cap) }));
			// Parts are joined with "; ", giving text such as "Name: 15%; Increased; Cooldown: 2
			// s".
			var text = string.Join("; ", parts);
			MarketplacePresentation.Plain(text, 512);
			return text;
		}

		/// <summary>
		/// Enum.GetName returns null for values that are not defined members, so an out-of-range
		/// cast value throws instead of printing a raw number.
		/// </summary>
		internal static string Label<T>(T key) where T : struct, Enum =>
			MarketplaceWire.Humanize(Enum.GetName(typeof(T), key) ?? throw MarketplaceItemsCodec.Bad());
	}

	/// Splits item details into bounded pages and a short hover preview.
	internal sealed class MarketplaceDetailPages {
		/// <summary>
		/// MaximumCharacters bounds descriptions. Columns is both the default and the largest
		/// accepted wrap width. LinesPerPage is the default page height, which must lie between 8
		/// and 24.
		/// </summary>
		internal const int MaximumCharacters = 65536;
		internal const int Columns = 76;
		internal const int LinesPerPage = 16;
		internal const int MaximumPages = 8193;

		internal IReadOnlyList<string> Pages { get; }
		internal string FullText { get; }
		internal string HoverText { get; }
		internal bool HoverHasMore { get; }

		/// <summary>
		/// Wraps the description first, then pages the resulting lines through the private
		/// constructor.
		/// </summary>
		internal MarketplaceDetailPages(string description, int columnsPerLine = Columns, int linesPerPage = LinesPerPage)
			: this(description, ConservativeLines(description, columnsPerLine), linesPerPage) {
		}

		private MarketplaceDetailPages(string description, IReadOnlyList<string> lines, int linesPerPage) {
			MarketplacePresentation.Plain(description, MaximumCharacters);
			// Rejects empty text and page heights outside 8 to 24 lines.
			if (description.Length == 0 || linesPerPage < 8 || linesPerPage > 24)
				throw new ArgumentException("Marketplace item details or page dimensions are unsupported.");
			var pages = new List<string>();
			// Lines are cut into consecutive chunks. For example, 40 lines at 16 per page give
			// pages of 16, 16 and 8 lines.
			for (var start = 0; start < lines.Count; start += linesPerPage)
				pages.Add(string.Join("\n", lines.Skip(start).Take(linesPerPage)));
			if (pages.Count > MaximumPages) throw new ArgumentException("Marketplace item details exceed their page bound.");
			this.Pages = new ReadOnlyCollection<string>(pages);
			this.FullText = description;
			// On the wrapping path, ConservativeLines always adds a final line, so at least one
			// page exists.
			var first = pages[0];
			// The hover shows at most the first 600 characters of page one. HoverHasMore is set
			// when text was cut or further pages exist.
			this.HoverHasMore = pages.Count > 1 || first.Length > 600;
			this.HoverText = first.Length > 600 ? first.Substring(0, 600) : first;
		}

		/// Wraps by a pessimistic width estimate: capitals, wide glyphs and a few broad characters count double.
		private static IReadOnlyList<string> ConservativeLines(string description, int columnsPerLine) {
			MarketplacePresentation.Plain(description, MaximumCharacters);
			// Accepts widths from 24 to 76 columns.
			if (description.Length == 0 || columnsPerLine < 24 || columnsPerLine > Columns)
				throw new ArgumentException("Unsupported marketplace text dimensions.");
			var lines = new List<string>();
			var line = new StringBuilder();
			var used = 0;
			foreach (var character in description) {
				// A newline ends the current line without using width, so consecutive newlines
				// produce empty lines.
				if (character == '\n') {
					lines.Add(line.ToString());
					line.Clear();
					used = 0;
					continue;
				}
				// A character is never split. The line breaks before any character that would
				// overflow, so at 24 columns twelve capitals fill a line and a thirteenth starts
				// the next.
				var wide = char.IsUpper(character) || character > 255 || character == '%' || character == '&' || character == '@' || character == 'm' || character == 'w';
				var width = wide ? 2 : 1;
				if (used + width > columnsPerLine) {
					lines.Add(line.ToString());
					line.Clear();
					used = 0;
				}
				line.Append(character);
				used += width;
			}
			// The trailing line is always added, even when empty, so text ending in a newline
			// yields a final empty line.
			lines.Add(line.ToString());
			return lines;
		}

		/// <summary>
		/// Pages the whole description at the default size only to read the hover preview and
		/// whether more text follows.
		/// </summary>
		internal static string HoverPreview(string description, out bool more) {
			var pages = new MarketplaceDetailPages(description, Columns, LinesPerPage);
			more = pages.HoverHasMore;
			return pages.HoverText;
		}

		/// <summary>
		/// Wraps at 36 columns and tries the single-page height first. Only when that overflows one
		/// page is the text re-paged at pagedLines. Both heights must be within 8 to 24 lines.
		/// </summary>
		internal static MarketplaceDetailPages ForSelected(string description, int singlePageLines, int pagedLines) {
			var pages = new MarketplaceDetailPages(description, 36, singlePageLines);
			return pages.Pages.Count <= 1 ? pages : new MarketplaceDetailPages(description, 36, pagedLines);
		}

		/// <summary>
		/// Prefers lines measured at the real width by MarketplaceRollLayout.TryLines and falls
		/// back to ForSelected's character estimate when measuring fails. It uses the same two-step
		/// paging.
		/// </summary>
		internal static MarketplaceDetailPages ForMeasured(string description, int singlePageLines, int pagedLines,
			IReadOnlyList<string> prefixes, Func<string, float> measure, float width) {
			if (!MarketplaceRollLayout.TryLines(description, prefixes, measure, width, out var lines))
				return ForSelected(description, singlePageLines, pagedLines);
			var pages = new MarketplaceDetailPages(description, lines, singlePageLines);
			return pages.Pages.Count <= 1 ? pages : new MarketplaceDetailPages(description, lines, pagedLines);
		}
	}

	/// Builds item details from the copied persisted envelope without retaining
	/// mutable caller objects, so browsing never recalculates plugin behaviour.
	internal static class MarketplaceItemDetails {
		internal static string Describe(MarketplaceItemsItem item) => Describe(item, out _);

		/// <summary>
		/// Damage lines come first, each ending in a newline. Every later entry goes through Line,
		/// which prefixes its own newline.
		/// </summary>
		internal static string Describe(MarketplaceItemsItem item, out MarketplaceDamageProjection.Result damage) {
			var summary = MarketplaceItems.Summary(item);
			var damageLines = MarketplaceItems.DamageDescriptions(item, out damage);
			var text = new StringBuilder();
			foreach (var line in damageLines) text.Append(line).Append('\n');
			text.Append(L.Format("Quality {0} | Item level {1}", new object[] { Number(summary.Quality), Number(summary.ItemLevel) }));
			// The item type must match a known equipment definition, or the whole description
			// fails.
			var type = MarketplaceEquipmentTypes.Definitions.FirstOrDefault(value => value.Id == summary.ItemType) ?? throw Unsupported();
			Line(text, L.Text(type.Name));
			if (summary.Stack > 1) Line(text, L.Format("Stack quantity: {0}", new object[] { Number(summary.Stack) }));
			// Durability uses "R" formatting, so the stored float prints exactly rather than
			// rounded.
			if (summary.Family == "gear") Line(text, L.Format("Durability: {0}", new object[] { Exact(item.DurabilityBits) }));
			if (item.Cheated) Line(text, L.Text("[This item retains its original cheat flag.]"));
			if (item.State?.Corruption?.Marked ?? false) Line(text, L.Text("Corrupted"));
			var corruption = item.State?.Corruption?.Implicit;
			// Only the four known corruption properties are shown. Any other value throws rather
			// than displaying the raw string.
			if (corruption != null) {
				string property;
				switch (corruption) {
					case "quality": property = L.Text("Quality"); break;
					case "socket": property = L.Text("Sockets"); break;
					case "affixes": property = L.Text("Affixes"); break;
					case "sigils": property = L.Text("Sigils"); break;
					default: throw Unsupported();
				}
				Line(text, L.Format("Corruption property: {0}", new object[] { property }));
			}
			if (item.Potential != null)
				Line(text, L.Format("Potential: {0} spent / {1} base", new object[] { Number(item.Potential.Spent), Number(item.Potential.BaseMaximum) }));
			foreach (var socket in MarketplaceItems.SocketDescriptions(item)) Line(text, socket);
			foreach (var implicitText in MarketplaceItems.ImplicitDescriptions(item)) Line(text, implicitText);
			// Unidentified items stop after sockets and implicits, so affixes, enhancements, gem
			// rank and scroll details stay hidden.
			if (item.State?.Unidentified ?? false) {
				Line(text, L.Text("Unidentified. Its affixes remain hidden."));
				return Finish(text);
			}
			var marks = item.State?.CraftMarks;
			if (marks != null) {
				if (marks.Quality.HasValue) Line(text, L.Format("Quality reinforcements: {0}", new object[] { Number(marks.Quality.Value) }));
				if (marks.Level.HasValue) Line(text, L.Format("Level reinforcements: {0}", new object[] { Number(marks.Level.Value) }));
				if (marks.Durability.HasValue) Line(text, L.Format("Durability reinforcements: {0}", new object[] { Number(marks.Durability.Value) }));
				if (marks.Durability2.HasValue) Line(text, L.Format("Additional durability reinforcements: {0}", new object[] { Number(marks.Durability2.Value) }));
			}
			foreach (var influence in item.State?.Influences ?? Array.Empty<string>())
				Line(text, L.Format("Influence: {0}", new object[] { MarketplaceWire.Humanize(influence) }));
			// Both API capabilities are required before any affix text is produced.
			if (!Valheiman.Api.Pov.Has("affixes.catalog") || !Valheiman.Api.Pov.Has("attributes")) throw Unsupported();
			var shapes = MarketplaceItems.ReviewedShapes(item);
			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (var affix in item.Gear?.Affixes ?? Array.Empty<MarketplaceItemsAffix>()) {
				var definition = Valheiman.Api.AffixCatalog.Get(affix.Definition);
				// Each affix must exist in the catalogue, appear at most once, and have between 1
				// and 64 modifiers matching the catalogue's stat count one to one.
				if (definition == null || !seen.Add(affix.Definition) || affix.Modifiers == null || definition.Stats.Count != affix.Modifiers.Length
					|| affix.Modifiers.Length < 1 || affix.Modifiers.Length > 64) throw Unsupported();
				if (item.State?.SealedAffix == affix.Definition) Line(text, L.Text("Sealed affix"));
				if (item.State?.Enchant?.Definition == affix.Definition) Line(text, L.Text("Enchantment"));
				// Modifiers and catalogue stats are paired by index.
				for (var index = 0; index < affix.Modifiers.Length; index++) {
					var modifier = affix.Modifiers[index];
					var template = definition.Stats[index];
					// Values must decode as finite, template subjects are capped at 32, and stat
					// names must be 1 to 128 characters long.
					if (modifier == null || !MarketplaceItemsCodec.Finite(modifier.ValueBits, false) || template.Subjects.Count > 32
						|| string.IsNullOrEmpty(template.Stat) || template.Stat.Length > 128) throw Unsupported();
					var row = new Valheiman.Api.AttributeRow {
						Attribute = template.Stat,
						Form = FormName(template.Form),
						Value = MarketplaceItemsCodec.Float(modifier.ValueBits)
					};
					row.Chips.AddRange(template.Subjects);
					string described;
					// A reviewed shape is used only when one exists for this definition and index
					// and is not null. Otherwise, the row built from the catalogue template is
					// described by the attribute API.
					if (shapes.TryGetValue(affix.Definition, out var reviewed) && index < reviewed.Length && reviewed[index] != null)
						described = MarketplaceConditionalAffixText.Describe(modifier, reviewed[index]);
					else
						described = Valheiman.Api.Attributes.Describe(row);
					MarketplacePresentation.Plain(described, 512);
					if (string.IsNullOrWhiteSpace(described)) throw Unsupported();
					// A non-empty tier is appended in brackets.
					Line(text, affix.Tier.Length == 0 ? described : L.Format("{0} [{1}]", new object[] { described, affix.Tier }));
				}
			}
			foreach (var legacy in MarketplaceItems.LegacyDescriptions(item)) Line(text, legacy);
			var enhancements = item.State?.Enhancements;
			// The reviewed brew kind decides which brew bonus fields appear.
			if (enhancements != null) DescribeEnhancements(text, enhancements, MarketplaceItems.ReviewedBrewKind(item));
			// The gem rank is read from the item's quality.
			if (item.State?.Gem != null) Line(text, L.Format("Skill gem rank: {0}", new object[] { Number(item.Quality) }));
			var scroll = item.State?.Scroll;
			if (scroll != null) {
				// Any scroll kind other than "theme" or "boss" is labelled as exalted.
				var kind = scroll.Kind == "theme" ? L.Text("Enchantment theme") : scroll.Kind == "boss" ? L.Text("Boss enchantment") : L.Text("Exalted enchantment");
				Line(text, L.Format("{0}: {1}", new object[] { kind, MarketplaceWire.Humanize(scroll.Id) }));
				if (scroll.Tier > 0) Line(text, L.Format("Tier {0}", new object[] { Number(scroll.Tier) }));
			}
			return Finish(text);
		}

		private static void DescribeEnhancements(StringBuilder text, MarketplaceItemsEnhancements value, string brewKind) {
			// Absent values add nothing. A present value is shown as a signed percentage: 0.125
			// prints "+12.5%", -0.05 prints "-5%", and 0 prints "0%".
			void Fraction(string label, uint? bits) {
				if (!bits.HasValue) return;
				var percent = MarketplaceItemsCodec.Float(bits.Value) * 100d;
				Line(text, L.Format(label, new object[] { percent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%" }));
			}
			// False for absent bits and for bits that decode to zero.
			bool Nonzero(uint? bits) => bits.HasValue && MarketplaceItemsCodec.Float(bits.Value) != 0f;

			foreach (var craft in value.CraftAffixes ?? Array.Empty<MarketplaceItemsCraftAffix>()) {
				// The crafted stat must be a defined enum member. A missing form name becomes "",
				// which FormName rejects.
				var stat = Enum.GetName(typeof(PassiveTree.Stat), craft.Stat) ?? throw Unsupported();
				var row = new Valheiman.Api.AttributeRow {
					Attribute = stat,
					Form = FormName(Enum.GetName(typeof(PassiveTree.Form), craft.Form) ?? ""),
					Value = MarketplaceItemsCodec.Float(craft.ValueBits)
				};
				foreach (int subject in craft.Subjects)
					row.Chips.Add(Enum.GetName(typeof(PassiveTree.Subject), subject) ?? throw Unsupported());
				var described = Valheiman.Api.Attributes.Describe(row);
				MarketplacePresentation.Plain(described, 512);
				if (string.IsNullOrWhiteSpace(described)) throw Unsupported();
				Line(text, L.Format("Crafted modifier: {0}", new object[] { described }));
			}
			Fraction(L.Text("Durability bonus: {0}"), value.DurabilityBonusBits);
			Fraction(L.Text("Food strength bonus: {0}"), value.FoodPowerBits);
			Fraction(L.Text("Food duration bonus: {0}"), value.FoodDurationBits);
			if (value.FoodFreshBits.HasValue && MarketplaceItemsCodec.Float(value.FoodFreshBits.Value) > 0f)
				Line(text, L.Text("This food retains its crafted freshness."));
			if (value.Aged == true) Line(text, L.Text("Fully aged"));
			if (brewKind == "Potion") {
				Fraction(L.Text("Potion strength bonus: {0}"), value.PotionPowerBits);
			} else if (brewKind == "Mead") {
				Fraction(L.Text("Mead strength bonus: {0}"), value.BrewPowerBits);
				Fraction(L.Text("Mead duration bonus: {0}"), value.BrewKeepBits);
			} else if (brewKind == "Oil") {
				// Oils prefer their own bonus bits when these are nonzero and otherwise show the
				// shared brew bits. Brew kinds other than the three named show no brew bonus.
				Fraction(L.Text("Oil strength bonus: {0}"), Nonzero(value.OilPowerBits) ? value.OilPowerBits : value.BrewPowerBits);
				Fraction(L.Text("Oil duration bonus: {0}"), Nonzero(value.OilKeepBits) ? value.OilKeepBits : value.BrewKeepBits);
			}
			if (value.FoodCapacity.HasValue) Line(text, L.Format("Food slots: {0}", new object[] { Number(value.FoodCapacity.Value) }));
			if (value.ArrowCapacity.HasValue) Line(text, L.Format("Arrow slots: {0}", new object[] { Number(value.ArrowCapacity.Value) }));
			// A hidden appearance takes precedence over a custom one.
			if (value.Look?.Hidden ?? false) Line(text, L.Text("Appearance hidden"));
			else if (value.Look != null) Line(text, L.Text("Custom item appearance"));
			if (value.Provenance?.Origin?.Kind == "mine") Line(text, L.Text("Mining origin preserved"));
			else if (value.Provenance?.Origin?.Kind == "brew") Line(text, L.Text("Brewing origin preserved"));
		}

		/// Maps a catalogue form name to the attribute row's form.
		private static string FormName(string form) {
			// Anything outside the four catalogue form names throws.
			switch (form) {
				case "Native": return "native";
				case "Flat": return "flat";
				case "Inc": return "increased";
				case "More": return "more";
				default: throw Unsupported();
			}
		}

		/// <summary>
		/// Checks the finished text against the same 65536-character bound the pager accepts.
		/// </summary>
		private static string Finish(StringBuilder text) {
			var result = text.ToString();
			MarketplacePresentation.Plain(result, 65536);
			return result;
		}

		private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

		private static string Exact(uint bits) => MarketplaceItemsCodec.Float(bits).ToString("R", CultureInfo.InvariantCulture);

		/// <summary>
		/// Counts the added newline in the limit. At 65500 characters, a 40-character line would
		/// reach 65541 and throws.
		/// </summary>
		private static void Line(StringBuilder text, string value) {
			if (text.Length + 1 + value.Length > 65536) throw Unsupported();
			text.Append('\n').Append(value);
		}

		/// <summary>
		/// Every rejection in item details raises the same InvalidDataException message.
		/// </summary>
		private static System.IO.InvalidDataException Unsupported() => new System.IO.InvalidDataException("Unsupported marketplace item details.");
	}

	/// Fixed design coordinates and a uniform scale for the marketplace window.
	internal readonly struct MarketplaceLayout {
		/// <summary>
		/// All coordinates are in a 1440 by 900 design space, and the scale maps them to screen
		/// pixels.
		/// </summary>
		internal const float Width = 1440f;
		internal const float Height = 900f;
		internal const float TableWidth = 856f;
		internal const float TableHeight = 588f;
		internal const float SelectedLeft = 904f;
		internal const float SelectedWidth = 512f;
		internal const float SelectedCardWidth = 488f;
		internal const float SelectedTextWidth = 456f;
		internal const float ItemX = 12f;
		internal const float ItemWidth = 240f;
		internal const float RarityX = 264f;
		internal const float RarityWidth = 92f;
		internal const float TypeX = 366f;
		internal const float TypeWidth = 180f;
		internal const float LevelX = 558f;
		internal const float LevelWidth = 112f;
		internal const float PriceX = 690f;
		internal const float PriceWidth = 154f;
		internal const float HoverWidth = 640f;

		internal float Scale { get; }
		internal int Rows { get; }
		/// <summary>
		/// Rows share 560 design units, so 16 rows are 35 units high and 20 rows are 28.
		/// </summary>
		internal float RowHeight => 560f / this.Rows;
		internal float PixelWidth => Width * this.Scale;
		internal float PixelHeight => Height * this.Scale;

		private MarketplaceLayout(float scale, int rows) {
			this.Scale = scale;
			this.Rows = rows;
		}

		internal static MarketplaceLayout For(float width, float height) {
			// Rejects non-finite viewports and those outside 320 to 32768 wide or 240 to 16384
			// high.
			if (float.IsNaN(width) || float.IsInfinity(width) || float.IsNaN(height) || float.IsInfinity(height)
				|| width < 320f || height < 240f || width > 32768f || height > 16384f)
				throw new ArgumentOutOfRangeException(nameof(width), "Unsupported marketplace viewport.");
			// Takes the smallest of the width fit with a 32-pixel margin, the height fit with a
			// 32-pixel margin, and 88% of the height. At 1920 by 1080 these are about 1.311, 1.164
			// and 1.056, so the scale is 1.056.
			var scale = Math.Min((width - 32f) / Width, Math.Min((height - 32f) / Height, height * 0.88f / Height));
			// Viewports shorter than the 900-unit design height get 16 rows, and taller ones get
			// 20.
			return new MarketplaceLayout(scale, height < Height ? 16 : 20);
		}
	}
}
