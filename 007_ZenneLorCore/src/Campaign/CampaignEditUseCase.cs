/*
 * Exposes campaign editing as a thin pass-through layer over one CampaignStore given to the
 * constructor. Every method returns void, checks nothing and keeps no state of its own, so any
 * validation, result or order rule comes from the store. All methods except ReleaseActive pass
 * their own parameters on unchanged and in the order they are declared.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    /// <summary>
    /// Campaign edit operations. Each delegates to <see cref="CampaignStore"/>.
    /// </summary>
    public sealed class CampaignEditUseCase
    {
        /// <summary>
        /// This is the only field and is shared by every method. It is set once in the constructor,
        /// which does not check for null. With a null store, construction still succeeds, and the
        /// first edit call throws a NullReferenceException.
        /// </summary>
        private readonly CampaignStore _store;

        public CampaignEditUseCase(CampaignStore store)
        {
            _store = store;
        }

        /// <summary>
        /// SelectActive and ReleaseActive use the same store call. ReleaseActive is the same as
        /// SelectActive(null), so a null id passed here has the same effect as releasing.
        /// </summary>
        public void SelectActive(string campaignId) => _store.SetActiveCampaign(campaignId);

        /// <summary>Clears the active campaign.</summary>
        public void ReleaseActive() => _store.SetActiveCampaign(null);

        /// <summary>
        /// A name left at its default reaches the store as null. No default name is chosen at this
        /// level, and the same holds for the other optional name parameters.
        /// </summary>
        public void AddCampaign(string name = null) => _store.AddCampaign(name);

        public void RenameCampaign(string campaignId, string name) => _store.RenameCampaign(campaignId, name);

        public void RemoveCampaign(string campaignId) => _store.RemoveCampaign(campaignId);

        public void CopyCampaign(string campaignId, string name = null) => _store.CopyCampaign(campaignId, name);

        public void SetCampaignNotes(string campaignId, string notes) => _store.SetCampaignNotes(campaignId, notes);

        public void AddCharacter(string campaignId, string encounterId = null) => _store.AddCharacter(campaignId, encounterId);

        /// <summary>
        /// The optional encounterId is passed on as null when it is left out, the same as in
        /// AddCharacter. The location pair at 40 and 42 follows the same pattern.
        /// </summary>
        public void RemoveCharacter(string campaignId, string characterId, string encounterId = null) =>
            _store.RemoveCharacter(campaignId, characterId, encounterId);

        public void AddLocation(string campaignId, string encounterId = null) => _store.AddLocation(campaignId, encounterId);

        public void RemoveLocation(string campaignId, string locationId, string encounterId = null) =>
            _store.RemoveLocation(campaignId, locationId, encounterId);

        public void AddEncounter(string campaignId, string name = null, string chapterId = null) =>
            _store.AddEncounter(campaignId, name, chapterId);

        public void RemoveEncounter(string campaignId, string encounterId) => _store.RemoveEncounter(campaignId, encounterId);

        public void CopyEncounter(string campaignId, string encounterId, string name = null) =>
            _store.CopyEncounter(campaignId, encounterId, name);

        public void RenameEncounter(string campaignId, string encounterId, string name) =>
            _store.RenameEncounter(campaignId, encounterId, name);

        public void SetEncounterDetails(string campaignId, string encounterId, string name, string description, string notes) =>
            _store.SetEncounterDetails(campaignId, encounterId, name, description, notes);

        /// <summary>
        /// The from and to positions are plain ints passed on without any range check. Each of the
        /// three Move*(from, to) methods works on a different encounter list: characters, stage
        /// sets or post effects.
        /// </summary>
        public void MoveEncounterCharacter(string campaignId, string encounterId, int from, int to) =>
            _store.MoveEncounterCharacter(campaignId, encounterId, from, to);

        public void MoveEncounterStageSet(string campaignId, string encounterId, int from, int to) =>
            _store.MoveEncounterStageSet(campaignId, encounterId, from, to);

        public void MoveEncounterPostFx(string campaignId, string encounterId, int from, int to) =>
            _store.MoveEncounterPostFx(campaignId, encounterId, from, to);

        public void AddChapter(string campaignId, string name = null) => _store.AddChapter(campaignId, name);

        public void RenameChapter(string campaignId, string chapterId, string name) =>
            _store.RenameChapter(campaignId, chapterId, name);

        /// <summary>
        /// This move places an item before another id rather than at an index, as MoveChapter and
        /// MoveEncounter also do. MoveEncounter also takes a chapterId, so one call can move an
        /// encounter into another chapter.
        /// </summary>
        public void MoveCampaign(string campaignId, string beforeCampaignId) =>
            _store.MoveCampaign(campaignId, beforeCampaignId);

        public void MoveChapter(string campaignId, string chapterId, string beforeChapterId) =>
            _store.MoveChapter(campaignId, chapterId, beforeChapterId);

        public void MoveEncounter(string campaignId, string encounterId, string chapterId, string beforeEncounterId) =>
            _store.MoveEncounter(campaignId, encounterId, chapterId, beforeEncounterId);

        public void RemoveChapter(string campaignId, string chapterId) => _store.RemoveChapter(campaignId, chapterId);

        public void SetChapterDetails(string campaignId, string chapterId, string name, string description, string notes) =>
            _store.SetChapterDetails(campaignId, chapterId, name, description, notes);

        public void RenameCharacter(string campaignId, string characterId, string name) =>
            _store.RenameCharacter(campaignId, characterId, name);

        public void RenameLocation(string campaignId, string locationId, string name) =>
            _store.RenameLocation(campaignId, locationId, name);

        public void RenamePostFx(string campaignId, string postFxId, string name) =>
            _store.RenamePostFx(campaignId, postFxId, name);

        public void AddPerson(string campaignId, string characterId) => _store.AddPerson(campaignId, characterId);

        public void RemovePerson(string campaignId, string characterId, string itemId) =>
            _store.RemovePerson(campaignId, characterId, itemId);

        public void AddEquipment(string campaignId, string characterId) => _store.AddEquipment(campaignId, characterId);

        public void RemoveEquipment(string campaignId, string characterId, string itemId) =>
            _store.RemoveEquipment(campaignId, characterId, itemId);

        public void AddLocationPiece(string campaignId, string locationId) => _store.AddLocationPiece(campaignId, locationId);

        public void RemoveLocationPiece(string campaignId, string locationId, string itemId) =>
            _store.RemoveLocationPiece(campaignId, locationId, itemId);

        public void AddEffect(string campaignId, string locationId) => _store.AddEffect(campaignId, locationId);

        public void RemoveEffect(string campaignId, string locationId, string itemId) =>
            _store.RemoveEffect(campaignId, locationId, itemId);

        public void AddPostFx(string campaignId) => _store.AddPostFx(campaignId);

        public void RemovePostFx(string campaignId, string itemId) => _store.RemovePostFx(campaignId, itemId);

        /// <summary>
        /// Here encounterId is a required positional argument and only the preset is optional,
        /// defaulting to null. The location and post-effect imports below use the same shape.
        /// </summary>
        public void ImportCharacter(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment, EquippableGroupDto preset = null) =>
            _store.ImportCharacter(campaignId, encounterId, name, iconUrl, person, equipment, preset);

        public void ImportLocation(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects, EquippableGroupDto preset = null) =>
            _store.ImportLocation(campaignId, encounterId, name, iconUrl, location, effects, preset);

        public void ImportPostFx(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null) =>
            _store.ImportPostFx(campaignId, encounterId, name, iconUrl, settings, preset);

        /// <summary>
        /// In SaveCharacter, encounterId is the last optional parameter. In
        /// SaveCharacterForEncounter at 144 it is the required second argument. Switching a caller
        /// between the two means reordering its arguments, and SaveStageSet and SavePostFx follow
        /// the same split.
        /// </summary>
        public void SaveCharacter(string campaignId, string characterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment, EquippableGroupDto preset = null, string encounterId = null) =>
            _store.SaveCharacter(campaignId, characterId, name, iconUrl, person, equipment, preset, encounterId);

        public void SaveStageSet(string campaignId, string locationId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects, EquippableGroupDto preset = null, string encounterId = null) =>
            _store.SaveStageSet(campaignId, locationId, name, iconUrl, location, effects, preset, encounterId);

        public void SavePostFx(string campaignId, string postFxId, string name, string iconUrl,
            IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null, string encounterId = null) =>
            _store.SavePostFx(campaignId, postFxId, name, iconUrl, settings, preset, encounterId);

        public void SaveCharacterForEncounter(string campaignId, string encounterId, string characterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment, EquippableGroupDto preset = null) =>
            _store.SaveCharacterForEncounter(campaignId, encounterId, characterId, name, iconUrl, person, equipment, preset);

        public void SaveStageSetForEncounter(string campaignId, string encounterId, string locationId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects, EquippableGroupDto preset = null) =>
            _store.SaveStageSetForEncounter(campaignId, encounterId, locationId, name, iconUrl, location, effects, preset);

        public void SavePostFxForEncounter(string campaignId, string encounterId, string postFxId, string name, string iconUrl,
            IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null) =>
            _store.SavePostFxForEncounter(campaignId, encounterId, postFxId, name, iconUrl, settings, preset);

        /// <summary>
        /// These three methods take the id of an existing campaign-level character, stage set or
        /// post effect instead of item lists. Unlike the Import and Save methods, they carry no
        /// name, icon or preset.
        /// </summary>
        public void AddEncounterCharacterFromCampaign(string campaignId, string encounterId, string characterId) =>
            _store.AddEncounterCharacterFromCampaign(campaignId, encounterId, characterId);

        public void AddEncounterStageSetFromCampaign(string campaignId, string encounterId, string locationId) =>
            _store.AddEncounterStageSetFromCampaign(campaignId, encounterId, locationId);

        public void AddEncounterPostFxFromCampaign(string campaignId, string encounterId, string postFxId) =>
            _store.AddEncounterPostFxFromCampaign(campaignId, encounterId, postFxId);

        /// <summary>
        /// Post effects are the only kind with a dedicated encounter-level remove method.
        /// Characters and locations instead take an optional encounterId on RemoveCharacter and
        /// RemoveLocation.
        /// </summary>
        public void RemoveEncounterPostFx(string campaignId, string encounterId, string postFxId) =>
            _store.RemoveEncounterPostFx(campaignId, encounterId, postFxId);
    }
}
