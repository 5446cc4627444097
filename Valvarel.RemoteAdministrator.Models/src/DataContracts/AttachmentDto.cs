/*
 * Moves attachment data in both directions: the constructor reads nine fields from an Attachment,
 * and MapTo writes the same nine fields back.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using Valvarel.RemoteAdministrator.Models;

    public class AttachmentDto
    {
        public AttachmentDto()
        {
        }

        /// <summary>
        /// A null attachment throws NullReferenceException on the first read.
        /// </summary>
        public AttachmentDto(Attachment attachment)
        {
            Id = attachment.Id;
            CreationTime = attachment.CreationTime;
            FileName = attachment.FileName;
            Version = attachment.Version;
            OldVersion = attachment.OldVersion;
            RealVersion = attachment.RealVersion;
            Comment = attachment.Comment;
            UpdateType = attachment.UpdateType;
            IsDeleted = attachment.IsDeleted;
        }

        /// <summary>
        /// Overwrites each of the nine fields on the target, Id included, so values set on it
        /// earlier are lost; members outside these nine are not touched.
        /// </summary>
        public void MapTo(Attachment attachment)
        {
            attachment.Id = this.Id;
            attachment.CreationTime = this.CreationTime;
            attachment.Comment = this.Comment;
            attachment.FileName = FileName;
            attachment.IsDeleted = this.IsDeleted;
            attachment.UpdateType = this.UpdateType;
            attachment.Version = this.Version;
            attachment.OldVersion = this.OldVersion;
            attachment.RealVersion = this.RealVersion;
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public string FileName { get; set; }

        public long Version { get; set; }

        /// <summary>
        /// OldVersion and RealVersion travel alongside Version as separate numbers, and nothing
        /// here relates them.
        /// </summary>
        public long OldVersion { get; set; }

        public long RealVersion { get; set; }

        public string Comment { get; set; }

        public UpdateType UpdateType { get; set; }

        public bool IsDeleted { get; set; }
    }
}
