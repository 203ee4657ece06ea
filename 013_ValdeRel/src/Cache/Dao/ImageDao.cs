/*
 * Data access for Image rows, taking every query and write from BaseDao.
 */
using ValdeRel.Cache.Model;

namespace ValdeRel.Cache.Dao
{
    class ImageDao : BaseDao<Image>
    {
        public ImageDao() {}
    }
}
