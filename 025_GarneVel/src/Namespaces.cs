// Namespaces the files import without using a type of them (their types are not part of this program).
namespace Common.tvt_util { }
