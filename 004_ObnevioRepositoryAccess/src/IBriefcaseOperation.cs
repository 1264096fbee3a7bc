/*
 * Internal contract for building repository content from a briefcase. It covers creating, moving
 * and deleting entries and shortcuts, instantiating templates and assigning fields, then writing a
 * document's pages, streams, text locations and annotations.
 */
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    interface IBriefcaseOperation
    {
        /// <summary>
        /// name is passed by ref, so the caller's variable may hold a changed name after the call.
        /// </summary>
        int CreateEntry(ref string name, byte type);
        int CreateShortcut(int targetId);
        void AddTemplates();
        void InstantiateBriefcaseTemplate(BrTemplate template);
        void LoadTemplateStructures();
        void DeleteEntry(int entryId);
        bool AssignFields(int entryId, BrTemplate template, IList<object> fields, bool ignoreDoc);
        void OpenDocument(int entryId);
        void CloseDocument();
        /// <summary>
        /// Pages are addressed by number here and in AddLocations, AddPage, SetPageFlags and the
        /// three page stream openers.
        /// </summary>
        bool IsTextEmpty(int pageNum);
        void AddLocations(IList<Common.LfRectangle> rects, int pageNum);
        int GetBriefcaseTemplateCount();
        void MoveEntry(int toMove, int destFolder, string newName);
        void OpenElectFile(int id, string extension, string mineType, long size);
        void CloseStream();
        void WriteStreamData(byte[] streamData);
        void AddPage(int pageNum);
        void SetPageFlags(int pageNum, int pageFlags);
        void OpenImageStream(int pageNum, int size);
        void OpenTextStream(int pageNum, int size);
        void OpenAnnotationStream(int pageNum);
        void CloseAnnotationStream();
        void AddAnnotation(AnnotationHeader header, byte[] annotData);
    }
}
