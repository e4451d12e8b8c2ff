/*
 * Sorts audited asset prefabs into form labels and grades each one's measurements against fixed
 * thresholds, producing one result per subject with its list of issues. Evaluate is the entry
 * point: it runs FormOf on every subject, builds a median of the largest dimension for each form
 * from usable measurements, then runs EvaluateOne on each subject with those medians. FormOf
 * decides the form from particle counts first, then the item's registry slots through FormOfSlot
 * and FormOfHeld, then words in the asset path through FormOfPath. EvaluateOne combines the pivot
 * grade from PivotStatusOf, root transform flags, measurement findings, size outliers, material
 * counts and registry checks (thumbnail and attribution) into a Flagged or Passed outcome. Every
 * member is static, and the lookup sets and word lists are only read after type initialisation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.AssetAudit;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.AssetAudit
{
    /// <summary>
    /// Judges measured assets against the Asset Standard — pure decisions over measurements.
    /// The standard's pivot, centring and scale rules are per form; what a prefab should look like
    /// follows from its kind, which is read where already known: the identity record's slots name
    /// it, its own asset path otherwise.
    /// </summary>
    public static class AssetAuditRules
    {
        // Standard: the pivot should sit within 0.1 of the volume's long diagonal from its centre.
        public const float PivotOk = 0.1f;
        /// <summary>
        /// Offsets above this, short of far off, grade as Off rather than Slightly off in
        /// PivotStatusOf; it uses the same ratio scale as PivotOk.
        /// </summary>
        public const float PivotSlight = 0.35f;
        /// <summary>
        /// Applies only when the pivot also lies outside the bounds: an outside pivot beyond half
        /// the diagonal is Far off, while an inside one at any offset grades no worse than Off.
        /// </summary>
        public const float PivotFar = 0.5f;

        // A model is flagged far from the median size of its own form group.
        public const float SizeHigh = 2.5f;
        /// <summary>
        /// Ratios are SizeMax over the group median: with a median of 2.0, an item of 6.0 (3.0x) or
        /// 0.6 (0.3x) is flagged, and one of 4.0 (2.0x) is not.
        /// </summary>
        public const float SizeLow = 0.4f;

        // A part with no mesh-space contact within this fraction of the volume's long diagonal.
        public const float DetachedGap = 0.3f;

        // No thumbnail or an unusably small one means an icon to upload.
        public const int MinIconSize = 256;

        // Outside the expected range means material replacement went wrong.
        public const int MinMaterials = 2;
        /// <summary>
        /// EvaluateOne flags a count of exactly 1 or anything above MaxMaterials; MinMaterials
        /// appears only in the message text.
        /// </summary>
        public const int MaxMaterials = 4;

        // 1K is the ceiling for house textures, its colour sliders included.
        public const int HouseTextureSize = 1024;

        /// <summary>
        /// Form labels double as keys: they group sizes for the medians, index PivotRules and the
        /// form sets below, and are shown lower-cased in messages, so renaming one changes all of
        /// these together.
        /// </summary>
        public const string FormOneHand = "Held: one-hand";
        public const string FormLong = "Held: long / two-hand";
        public const string FormBow = "Held: bow";
        public const string FormShield = "Held: shield";
        public const string FormProp = "Held: prop / instrument";
        public const string FormTorso = "Worn: torso";
        public const string FormShoulders = "Worn: shoulders";
        public const string FormHead = "Worn: head";
        public const string FormFace = "Worn: face";
        public const string FormFeatures = "Worn: head features (horns, ears…)";
        public const string FormBack = "Worn: back";
        public const string FormEffect = "Effect / particles";
        public const string FormUi = "2D / UI";
        public const string FormReference = "Reference (mannequin)";
        public const string FormOther = "Other";

        /// <summary>
        /// Each status except n/a is shown lower-cased inside the PivotOff message, for example
        /// "pivot off (offset 0.40 of its size)".
        /// </summary>
        public const string PivotNotApplicable = "n/a";
        public const string PivotAtEnd = "At / just past an end (move to grip)";
        public const string PivotFarOff = "Far off (outside item)";
        public const string PivotPlausibleGrip = "Plausible grip (confirm)";
        public const string PivotAtCentre = "At centre (needs grip)";
        public const string PivotNotAtGrip = "Not at grip";
        public const string PivotOff = "Off";
        public const string PivotSlightlyOff = "Slightly off";
        public const string PivotIsOk = "OK";

        // The house root reach: a root at identity must sit on the pivot.
        public const float RootYReach = 200f;
        /// <summary>
        /// Limits on the root's position times its own scale on that axis, checked in RootProblems
        /// and quoted in the RootTransform message.
        /// </summary>
        public const float RootZReach = 80f;
        const float RootXZero = 0.0001f;  // absolute zeros on x
        const float RootAngleZero = 0.01f; // degrees, per axis

        /// <summary>
        /// Only these forms get the grip-along-the-length grading in PivotStatusOf; bows and props
        /// fall through to the centre-of-volume grading.
        /// </summary>
        static readonly HashSet<string> GripForms = new() { FormOneHand, FormLong };
        /// <summary>
        /// Forms that skip the pivot, root, detached-part and size checks; their sizes are also
        /// kept out of the medians.
        /// </summary>
        static readonly HashSet<string> NotApplicableForms = new() { FormEffect, FormUi, FormReference };
        /// <summary>
        /// Every pivot status except OK, n/a and Plausible grip, so those three never raise a pivot
        /// issue.
        /// </summary>
        static readonly HashSet<string> NeedsMove = new()
        {
            PivotOff, PivotFarOff, PivotSlightlyOff, PivotNotAtGrip, PivotAtCentre, PivotAtEnd,
        };

        /// <summary>
        /// Wording for the expected pivot per form, used in the PivotOff message; forms missing
        /// here (effect, UI, reference) fall back to "centre of volume" in EvaluateOne.
        /// </summary>
        static readonly Dictionary<string, string> PivotRules = new()
        {
            [FormOneHand] = "grip (where the hand closes; top of the grip under the guard for swords)",
            [FormLong] = "main-hand grip position on the shaft",
            [FormBow] = "centre of the grip (riser)",
            [FormShield] = "centre of volume",
            [FormProp] = "centre of volume (torch: grip)",
            [FormTorso] = "centre of volume",
            [FormShoulders] = "centre of volume of the pair",
            [FormHead] = "centre of volume",
            [FormFace] = "centre of volume",
            [FormFeatures] = "centre of volume",
            [FormBack] = "centre of volume",
            [FormOther] = "centre of volume",
        };

        /// <summary>
        /// Matched as plain substrings of lower-cased text, not as whole words, and tried after
        /// Bows and Longs, so a name holding both a long word and a blade word counts as long.
        /// </summary>
        static readonly string[] Blades =
        {
            "sword", "axe", "mace", "club", "hammer", "dagger", "knife", "scimitar", "katana", "sax",
            "slicer", "cutlass", "saber", "sabre", "rapier", "flail", "morningstar", "morning_star",
            "pernach", "blade", "falchion", "machete", "sickle", "kukri", "warhammer", "maul",
            "cleaver", "gladius", "longsword", "seax", "hatchet", "pick", "whip", "torch", "wand",
        };

        /// <summary>
        /// Checked before Blades, so "spear" or "staff" anywhere in the text wins over a blade word
        /// in the same text.
        /// </summary>
        static readonly string[] Longs =
        {
            "staff", "scythe", "pitchfork", "spear", "halberd", "glaive", "polearm", "pike", "lance",
            "trident", "quarterstaff", "naginata", "bardiche", "poleaxe", "fork",
        };

        /// <summary>
        /// "bow" also occurs inside other words; both callers reject any text containing "elbow" or
        /// "bowl" before accepting it as a bow.
        /// </summary>
        static readonly string[] Bows = { "bow", "crossbow" };

        /// <summary>
        /// Shared by all message formatting, so numbers always print with "." decimals whatever the
        /// machine's culture.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Audits every subject: the forms first, then each form group's median size, then each
        /// item against its group.
        /// </summary>
        public static IReadOnlyList<AssetAuditItemResult> Evaluate(IReadOnlyList<AuditSubject> subjects)
        {
            // Forms are computed once, indexed like subjects, and reused by both the median pass
            // and the per-item pass.
            List<string> forms = subjects.Select(FormOf).ToList();
            var sizes = new Dictionary<string, List<float>>();
            for (int i = 0; i < subjects.Count; i++)
            {
                AssetMeasurementDto m = subjects[i].Measurement;
                // A size counts toward its form's median only when the measurement is not broken,
                // has bounds, has a largest dimension that is not at or below zero, and its form
                // is not one of the not-applicable forms.
                if (m.BrokenReason == null && m.HasBounds && !(m.SizeMax <= 0f) && !NotApplicableForms.Contains(forms[i]))
                {
                    if (!sizes.TryGetValue(forms[i], out List<float> group))
                    {
                        group = new List<float>();
                        sizes[forms[i]] = group;
                    }
                    group.Add(m.SizeMax);
                }
            }

            // Every group holds at least one entry, so Median never sees an empty list; a form
            // with no usable sizes gets no median, and EvaluateOne skips its size check.
            Dictionary<string, float> medians = sizes.ToDictionary(pair => pair.Key, pair => Median(pair.Value));
            var results = new List<AssetAuditItemResult>(subjects.Count);
            for (int i = 0; i < subjects.Count; i++)
            {
                results.Add(EvaluateOne(subjects[i], forms[i], medians));
            }
            return results;
        }

        /// <summary>
        /// A root problem if any matters; the specific reasons come from RootProblems.
        /// </summary>
        public static bool IsRootClean(AxisVec3 position, AxisVec3 rotation, AxisVec3 scale)
        {
            // Builds the full list of messages just to test whether it is empty.
            return RootProblems(position, rotation, scale).Count == 0;
        }

        /// <summary>
        /// Why the root's transform stops it from acting as the pivot — one finding per cause.
        /// House standard: identity on rotation, x 0, and y/z within their authoring height/depth
        /// times the root's own scale on that axis.
        /// </summary>
        public static IReadOnlyList<string> RootProblems(AxisVec3 position, AxisVec3 rotation, AxisVec3 scale)
        {
            // Wraps degrees into (-180, 180]: 350 becomes -10, -190 stays -190 after the remainder
            // and then becomes 170, and -180 becomes 180.
            static float SignedAngle(float degrees)
            {
                float angle = degrees % 360f;
                if (angle > 180f) { angle -= 360f; }
                else if (angle <= -180f) { angle += 360f; }
                return angle;
            }

            var problems = new List<string>();
            var turned = new AxisVec3(SignedAngle(rotation.X), SignedAngle(rotation.Y), SignedAngle(rotation.Z));
            // Each axis must lie within 0.01 degrees of zero after wrapping, so 359.995 reads as
            // -0.005 and passes.
            if (Math.Abs(turned.X) > RootAngleZero || Math.Abs(turned.Y) > RootAngleZero || Math.Abs(turned.Z) > RootAngleZero)
            {
                problems.Add(string.Format(Invariant, "turned ({0:0.###}, {1:0.###}, {2:0.###})",
                    turned.X, turned.Y, turned.Z));
            }

            if (Math.Abs(position.X) > RootXZero)
            {
                problems.Add(string.Format(Invariant, "at x {0:0.###}, not 0", position.X));
            }

            // The limit applies to the product, not the raw position: y 150 at y scale 2 gives
            // 300, past 200 and flagged, while y 150 at scale 1 passes. Math.Abs makes the test
            // symmetric for negative values.
            float reachY = position.Y * scale.Y;
            if (Math.Abs(reachY) > RootYReach)
            {
                problems.Add(string.Format(
                    Invariant, "y {0:0.###} × its y scale {1:0.###} is {2:0.#}, past ±{3}",
                    position.Y, scale.Y, reachY, RootYReach));
            }

            float reachZ = position.Z * scale.Z;
            if (Math.Abs(reachZ) > RootZReach)
            {
                problems.Add(string.Format(
                    Invariant, "z {0:0.###} × its z scale {1:0.###} is {2:0.#}, past ±{3}",
                    position.Z, scale.Z, reachZ, RootZReach));
            }
            // Causes are independent, so zero to four messages come back, in the order rotation,
            // x, y, z.
            return problems;
        }

        /// <summary>
        /// The form a subject is audited under: the identity record's slots name the kind when it
        /// has one, the prefab's own asset path otherwise.
        /// </summary>
        public static string FormOf(AuditSubject subject)
        {
            AssetMeasurementDto m = subject.Measurement;
            // A prefab with particle systems and no mesh renderers is an effect whatever its slots
            // or path say; this test precedes every other rule.
            bool particles = m.ParticleSystems > 0 && m.MeshRenderers == 0;
            // string.Join turns null parts into empty strings, so a missing record or item only
            // shortens the text. The joined text feeds word matching for held items and serves as
            // the fallback path when the asset path has no gear folder.
            string pathText = string.Join(" ", m.AssetPath, subject.Record?.dvc_asset_name, subject.Item?.name)
                .ToLowerInvariant();

            if (particles)
            {
                return FormEffect;
            }
            // Slots are tried in order and the first that names a form wins; unknown slot ids are
            // skipped, and a null from FormOfSlot lets the loop move on to the next slot.
            foreach (var slot in subject.Item?.slots ?? Array.Empty<InventoryItemSlotDto>())
            {
                Slot? known = SlotRegistry.FromDbId(slot?.slot_id);
                if (known == null)
                {
                    continue;
                }
                string form = FormOfSlot(known.Value, pathText, m.IsUi);
                if (form != null)
                {
                    return form;
                }
            }
            // With no deciding slot, the path below the gear folder is preferred; without one, the
            // joined text is used, and its first "/"-segment then acts as the root folder.
            return FormOfPath(PathUnderGear(m.AssetPath) ?? pathText, particles, m.IsUi);
        }

        /// <summary>
        /// A standard slot names the form when it names it at all; null when it names nothing and
        /// the path does.
        /// </summary>
        static string FormOfSlot(Slot slot, string text, bool isUi)
        {
            // Effect slots win even over the UI flag, matching FormOfPath, where effect folders
            // are checked before UI.
            if (slot is Slot.Auras or Slot.Effects or Slot.WeatherFx or Slot.Particles)
            {
                return FormEffect;
            }
            // Any other known slot on a UI asset yields the UI form before the slot itself is
            // considered.
            if (isUi)
            {
                return FormUi;
            }

            switch (slot)
            {
                case Slot.RightHandSocket:
                case Slot.LeftHandSocket:
                    // Hand sockets hand the choice to word matching; the side only decides the
                    // default when no word matches.
                    return FormOfHeld(text, left: slot == Slot.LeftHandSocket);

                case Slot.RightHandFingerTip:
                case Slot.RightHandGetFingerTipEnhance:
                case Slot.RightHandIndexEnhance:
                case Slot.RightHandRingEnhance:
                case Slot.RightHandMiddleEnhance:
                case Slot.RightHandPinkyEnhance:
                case Slot.RightHandThumbEnhance:
                    return FormBack;

                case Slot.RightShoulder:
                    return FormShoulders;

                case Slot.Hats:
                case Slot.Helmets:
                    return FormHead;

                case Slot.Faces:
                case Slot.Masks:
                case Slot.Eyepatch:
                case Slot.Eyepatches:
                case Slot.Makeup:
                    return FormFace;

                case Slot.Ears:
                case Slot.EarRings:
                    return FormFeatures;

                case Slot.ChestArmor:
                case Slot.Dresses:
                case Slot.Tops:
                    return FormTorso;

                case Slot.UpperLower:
                case Slot.Unknown:
                case Slot.DropDown_Coroner:
                case Slot.StaffOfFaenya:
                case Slot.Leathers:
                    return FormOther;

                default:
                    return null;   // the path fits
            }
        }

        /// <summary>
        /// A socket says where it sits, so the file name never chooses the hand.
        /// </summary>
        static string FormOfHeld(string text, bool left)
        {
            // Checks run in a fixed priority: shield, bow, long, blade, the items folder, then the
            // hand. A name containing both "shield" and "sword" is therefore a shield.
            if (text.Contains("shield"))
            {
                return FormShield;
            }
            if (HasWord(text, Bows) && !text.Contains("elbow") && !text.Contains("bowl"))
            {
                return FormBow;
            }
            if (HasWord(text, Longs))
            {
                return FormLong;
            }
            if (HasWord(text, Blades))
            {
                return FormOneHand;
            }
            // The slashes on both sides mean this matches an items folder segment inside the text,
            // not a bare "items" at its very start.
            if (text.Contains("/items/"))
            {
                return FormProp;
            }
            // With no matching word, a left socket defaults to a shield and a right socket to
            // one-hand.
            return left ? FormShield : FormOneHand;
        }

        /// <summary>
        /// The form read from an asset path: its top folder first, then the words in it.
        /// </summary>
        static string FormOfPath(string rel, bool particlesOnly, bool isUi)
        {
            string lower = rel.ToLowerInvariant();
            // The root is the first "/"-separated segment, for example "hats" for
            // "hats/cap_01.prefab"; a text with no slash is its own root.
            string root = lower.Split('/')[0];
            if (root is "auras" or "effects" or "weatherfx" || particlesOnly)
            {
                return FormEffect;
            }
            if (isUi) { return FormUi; }
            if (root == "mannequin") { return FormReference; }
            // Shields and back items are settled before the weapon folders, so
            // "weapons/round_shield" is a shield and "weapons/quiver" is a back item.
            if (root == "shields" || lower.Contains("shield")) { return FormShield; }
            if (root == "scabbard" || lower.Contains("backpack") || lower.Contains("quiver") || lower.Contains("wings"))
            {
                return FormBack;
            }

            // One-handed by default; bows their own form, long pieces two-handed. The "items"
            // folder holds standalone props.
            if (root is "weapons" or "hivemind" or "pathfinder" or "cityofmist" or "items")
            {
                if (HasWord(lower, Bows) && !lower.Contains("elbow") && !lower.Contains("bowl"))
                {
                    return FormBow;
                }
                if (HasWord(lower, Longs))
                {
                    return FormLong;
                }
                if (HasWord(lower, Blades))
                {
                    return FormOneHand;
                }
                // Inside these folders a name with no known word still resolves: weapons and
                // hivemind to one-hand, items to prop; pathfinder and cityofmist fall through to
                // the wearable checks below.
                if (root is "weapons" or "hivemind")
                {
                    return FormOneHand;
                }
                if (root == "items")
                {
                    return FormProp;
                }
            }
            if (root == "shoulders" || lower.Contains("shoulder") || lower.Contains("pauldron")) { return FormShoulders; }
            // "hood" on its own means head, but "hoodie" is excluded here so it reaches the torso
            // check further down.
            if (root is "hats" or "hair" || lower.Contains("helm") || lower.Contains("crown")
                || (lower.Contains("hood") && !lower.Contains("hoodie")))
            {
                return FormHead;
            }
            if (root is "masks" or "facial hair" || lower.Contains("mask") || lower.Contains("eyepatch") || lower.Contains("beard") || lower.Contains("earring"))
            {
                return FormFace;
            }
            if (root == "features") { return FormFeatures; }
            if (root == "armor" || lower.Contains("armor") || lower.Contains("armour") || lower.Contains("coat")
                || lower.Contains("tunic") || lower.Contains("hoodie") || lower.Contains("apron") || lower.Contains("cloak"))
            {
                return FormTorso;
            }

            // Remaining pathfinder and cityofmist assets that matched no wearable word default to
            // torso; anything else is Other.
            if (root is "pathfinder" or "cityofmist")
            {
                return FormTorso;
            }
            return FormOther;
        }

        /// <summary>
        /// The registry's key is the path under Gear, wherever on disk the inventory sits.
        /// </summary>
        static string PathUnderGear(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
            {
                return null;
            }
            // Backslashes become slashes and case is dropped, so
            // "C:\Proj\Assets\Gear\Hats\Cap.prefab" yields "hats/cap.prefab".
            string normalised = assetPath.Replace('\\', '/').ToLowerInvariant();
            int i = normalised.IndexOf("/gear/", StringComparison.Ordinal);
            // Only the first "/gear/" counts, and it must have a slash before it, so a path that
            // begins "gear/" yields null and the caller falls back to the joined text.
            return i < 0 ? null : normalised.Substring(i + "/gear/".Length);
        }

        /// <summary>
        /// Grades a pivot from ratios the measurement already carries; EvaluateOne calls it once
        /// per unbroken item and stores the status in the result.
        /// </summary>
        public static string PivotStatusOf(AssetMeasurementDto measurement, string form)
        {
            // Without bounds there are no ratios to grade.
            if (NotApplicableForms.Contains(form) || !measurement.HasBounds)
            {
                return PivotNotApplicable;
            }
            float offset = measurement.PivotOffsetRatio;
            bool inside = measurement.PivotInsideBounds;

            // A held pivot answers for the grip: at an end or far off is wrong, a point along the
            // length is a plausible grip, and the centre is the missing grip.
            if (GripForms.Contains(form))
            {
                float along = measurement.PivotAlongLongAxis;
                // pastEnd is the distance to the nearer end as a fraction of the length, and
                // negative once the pivot lies beyond an end: along 0.98 gives 0.02, along 1.1
                // gives -0.1.
                float pastEnd = Math.Min(along, 1f - along);
                float offAxis = measurement.PivotOffAxisRatio;
                // Near the axis (off-axis at most 0.15) and between 0.2 past an end and 0.03
                // inside it counts as an end pivot; this test precedes the far-off test, so an end
                // pivot just outside the bounds is reported as at the end.
                if (offAxis <= 0.15f && pastEnd >= -0.2f && pastEnd < 0.03f)
                {
                    return PivotAtEnd;
                }
                if (!inside && offset > PivotFar)
                {
                    return PivotFarOff;
                }
                // Along 0.2 gives pastEnd 0.2 and a plausible grip; along 0.5 gives 0.5, past the
                // 0.45 limit, and drops to the centre test.
                if (offAxis <= 0.15f && pastEnd >= 0.03f && pastEnd <= 0.45f)
                {
                    return PivotPlausibleGrip;
                }
                // An inside pivot with an offset of at most 0.12 is reported as at centre;
                // anything else, including a pivot too far off the axis, is not at grip.
                return inside && offset <= 0.12f ? PivotAtCentre : PivotNotAtGrip;
            }

            // Non-grip forms grade on offset alone: 0.05 is OK, 0.2 slightly off, 0.4 off, and 0.6
            // far off only when the pivot is also outside the bounds, otherwise off.
            if (!inside && offset > PivotFar)
            {
                return PivotFarOff;
            }
            if (offset > PivotSlight)
            {
                return PivotOff;
            }
            return offset > PivotOk ? PivotSlightlyOff : PivotIsOk;
        }

        static AssetAuditItemResult EvaluateOne(
            AuditSubject subject, string form, IReadOnlyDictionary<string, float> medians)
        {
            AssetMeasurementDto m = subject.Measurement;
            var issues = new List<AuditIssue>();
            string itemId = subject.Item?.id;
            // The display name prefers the item, then the record, then the item id, so it is null
            // when neither item nor record is present.
            string name = subject.Item?.name ?? subject.Record?.name ?? itemId;

            // A broken measurement short-circuits: no pivot, root, findings, size or material
            // checks run, only the break plus the registry checks, and the item is always flagged.
            if (m.BrokenReason != null)
            {
                issues.Add(new AuditIssue(AuditFlag.Broken, m.BrokenReason));
                AddRegistryIssues(subject, issues);
                return new AssetAuditItemResult(itemId, name, AssetAuditOutcome.Flagged, form, PivotNotApplicable, issues);
            }

            string pivotStatus = PivotStatusOf(m, form);
            if (!m.RootActive)
            {
                issues.Add(new AuditIssue(AuditFlag.Broken, "the prefab's root is saved inactive: it won't show in the app"));
            }
            if (m.NullMeshes > 0)
            {
                issues.Add(new AuditIssue(AuditFlag.Broken, Format("{0} renderer(s) have no mesh", m.NullMeshes)));
            }
            // The message shows the raw offset ratio even for grip statuses, which are decided
            // from the along-axis and off-axis ratios instead.
            if (NeedsMove.Contains(pivotStatus))
            {
                string rule = PivotRules.TryGetValue(form, out string known) ? known : "centre of volume";
                issues.Add(new AuditIssue(
                    AuditFlag.PivotOff,
                    Format("pivot {0} (offset {1:0.00} of its size); should be at the {2}",
                        pivotStatus.ToLowerInvariant(), m.PivotOffsetRatio, rule)));
            }
            // The root transform is the other half of the offset: a pivot in mesh space only
            // survives re-spawning if the root reproduces its placement. Forms judged on
            // geometry only are skipped, as for the pivot.
            if (
                !NotApplicableForms.Contains(form) && pivotStatus != PivotNotApplicable
                && !m.RootClean
            )
            {
                // Uses the measurement's RootClean flag and restates the house rule with the raw
                // values, rather than listing individual causes as RootProblems does.
                issues.Add(new AuditIssue(
                    AuditFlag.RootTransform,
                    Format("root at position {0}, rotation {1}, scale {2}; "
                        + "should be turned on no axis, at x 0, its y times its y scale within ±{3} "
                        + "and its z times its z scale within ±{4}, with a child carrying the "
                        + "model's offset",
                        m.RootPosition, m.RootRotation, m.RootScale, RootYReach, RootZReach)));
            }
            // Mirroring and uneven scale are checked for every unbroken item, whatever its form or
            // pivot status.
            if (m.RootScaleNegative || m.NegativeScaleInside)
            {
                issues.Add(new AuditIssue(AuditFlag.RootTransform, "mirrored (negative scale)"));
            }
            if (!m.RootScaleUniform)
            {
                issues.Add(new AuditIssue(AuditFlag.RootTransform, Format("the root is scaled unevenly ({0})", m.RootScale)));
            }
            if (m.MaxPartGapRatio > DetachedGap && !NotApplicableForms.Contains(form))
            {
                issues.Add(new AuditIssue(
                    AuditFlag.DetachedParts,
                    Format("a part sits {0:0.00}x its size away from the rest", m.MaxPartGapRatio)));
            }

            // Only Violation findings count: material ones always, texture ones only for items
            // outside background slots, and findings of any other area are ignored.
            bool background = IsBackground(subject.Item?.slots);
            var findings = m.Findings ?? Array.Empty<AuditFindingDto>();
            foreach (var f in findings)
            {
                if (f.Severity != AuditSeverity.Violation)
                {
                    continue;
                }
                if (f.Area == AuditArea.Material)
                {
                    issues.Add(new AuditIssue(AuditFlag.MaterialErrors, $"{f.Subject}: {f.Detail}"));
                }
                else if (f.Area == AuditArea.Texture && !background)
                {
                    issues.Add(new AuditIssue(AuditFlag.TextureSize, $"{f.Subject}: {f.Detail}"));
                }
            }

            // Needs a positive median for this form, so forms left out of the medians pass
            // silently. A zero size gives ratio 0, which the ratio > 0 guard keeps from being
            // called small.
            if (m.HasBounds && medians.TryGetValue(form, out float median) && median > 0f)
            {
                float ratio = m.SizeMax / median;
                if (ratio > SizeHigh || (ratio > 0f && ratio < SizeLow))
                {
                    issues.Add(new AuditIssue(
                        AuditFlag.SizeOutlier,
                        Format("{0:0.0}x the median size of {1} items", ratio, form.ToLowerInvariant())));
                }
            }

            if (m.Materials == 1)
            {
                issues.Add(new AuditIssue(
                    AuditFlag.MaterialCount,
                    Format("only 1 material; should have {0} to {1}", MinMaterials, MaxMaterials)));
            }
            else if (m.Materials > MaxMaterials)
            {
                issues.Add(new AuditIssue(
                    AuditFlag.MaterialCount,
                    Format("{0} materials; should have {1} to {2}", m.Materials, MinMaterials, MaxMaterials)));
            }

            // Registry issues are appended last on both paths, so they always follow the
            // measurement issues.
            AddRegistryIssues(subject, issues);

            // Any issue at all, of any flag, marks the item Flagged.
            var outcome = issues.Count > 0 ? AssetAuditOutcome.Flagged : AssetAuditOutcome.Passed;
            return new AssetAuditItemResult(itemId, name, outcome, form, pivotStatus, issues);
        }

        /// <summary>
        /// An item that shows no face — ring and amulet portraits.
        /// </summary>
        public static bool IsBackground(IEnumerable<InventoryItemSlotDto> slots)
        {
            // True as soon as one non-null slot maps to Slot.Unknown; a null list, or slot ids the
            // registry does not know, give false, since a null Slot? never equals Unknown.
            return slots != null && slots.Any(slot =>
                slot != null && SlotRegistry.FromDbId(slot.slot_id) == Slot.Unknown);
        }

        static void AddRegistryIssues(AuditSubject subject, List<AuditIssue> issues)
        {
            AuditIssue thumbnail = ThumbnailIssueOf(subject.Item?.icon_url, subject.Icon);
            if (thumbnail != null)
            {
                issues.Add(thumbnail);
            }
            var record = subject.Record;
            // Attribution is flagged only when a record exists and has both blank attribution text
            // and no licence; an item with no record raises nothing here.
            if (record != null && string.IsNullOrWhiteSpace(record.attribution_text) && record.license == null)
            {
                issues.Add(new AuditIssue(AuditFlag.Attribution, "no attribution or licence in the registry"));
            }
        }

        // "No thumbnail": a usable icon is one the registry lists and the server serves at a real
        // size (a 4xx means a dead link stored).
        public static AuditIssue ThumbnailIssueOf(string iconUrl, Result<ImageSizeDto> icon)
        {
            if (string.IsNullOrWhiteSpace(iconUrl))
            {
                return new AuditIssue(AuditFlag.Thumbnail, "no icon in the registry");
            }
            // A listed URL with no size result is accepted without any size check.
            if (icon == null)
            {
                return null;
            }
            if (icon.IsSuccess)
            {
                var size = icon.Value;
                // The longer side decides: 300x100 passes, while 200x200 is flagged.
                if (Math.Max(size.Width, size.Height) < MinIconSize)
                {
                    return new AuditIssue(
                        AuditFlag.Thumbnail,
                        Format("the icon is {0}x{1}: upload one at least {2} px on its longest side (the standard's 512x512 thumbnail will do)",
                            size.Width, size.Height, MinIconSize));
                }
                return null;
            }
            // Only 4xx failures are flagged; other failures, such as a 5xx or a result with no
            // status code, return null.
            if (icon.StatusCode is int code && code >= 400 && code < 500)
            {
                return new AuditIssue(AuditFlag.Thumbnail, Format("the icon won't download (HTTP {0})", code));
            }
            return null;
        }

        static bool HasWord(string text, IEnumerable<string> words)
        {
            foreach (string word in words)
            {
                // An ordinal substring test, so callers pass lower-cased text to match the
                // lower-case word lists.
                if (text.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }

        static float Median(List<float> values)
        {
            var ordered = values.OrderBy(value => value).ToList();
            int mid = ordered.Count / 2;
            // Odd counts take the middle value, even counts average the two middle ones: [1, 3, 9]
            // gives 3, and [1, 2, 3, 4] gives (2 + 3) / 2 = 2.5.
            return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2f;
        }

        static string Format(string format, params object[] args)
        {
            return string.Format(Invariant, format, args);
        }
    }
}
