/*
 * Persists editor templates: load or replace the whole list, save one, or delete one by name.
 */
using System.Collections.Generic;

namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IEditorTemplateStore
    {
        List<EditorTemplate> LoadAll();
        void SaveAll(List<EditorTemplate> templates);
        void Save(EditorTemplate template);
        void Delete(string name);
    }
}
