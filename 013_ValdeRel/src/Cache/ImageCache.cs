/*
 * Returns a cached Base64 copy of an image, keyed by request Id. The image is downloaded and
 * converted only when no row exists for the Id or the stored Url differs from the requested one.
 * Otherwise the stored Base64 comes back without any network access. New rows get CreatedAt and
 * UpdatedAt stamped together; an update restamps only UpdatedAt.
 */
using ValdeRel.AppContract.Dto;
using ValdeRel.Cache.Dao;
using ValdeRel.Dto;
using System;
using ValdeRel.Utils;
using ValdeRel.Cache.Model;

namespace ValdeRel.Cache
{
    internal class ImageCache
    {
        /// <summary>
        /// 获取缓存图片base64
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static ImageCacheResp GetCachedImageBase64(ImageCacheReq req)
        {
            ImageCacheResp resp = new ImageCacheResp();
            ImageDao imageDao = new ImageDao();
            Model.Image dbModel =  imageDao.findById(req.Id);
            // A missing row means this Id was never cached, so the image is fetched from req.Url
            // and inserted before the response is built.
            if (dbModel == null)
            {
                dbModel = new Model.Image();
                dbModel.Id = req.Id;
                dbModel.Url = req.Url;
                dbModel.Base64 = ImageUtil.UrlToBase64(req.Url);
                dbModel.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                dbModel.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                imageDao.insert(dbModel);
            }
            else
            {
                // Urls are compared with exact string equality. Any difference, even only in case
                // or a trailing slash, triggers a new download and an update of the same row.
                if (req.Url != dbModel.Url)
                {
                    dbModel.Url = req.Url;
                    dbModel.Base64 = ImageUtil.UrlToBase64(req.Url);
                    dbModel.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    imageDao.update(dbModel);
                }
            }
            resp.Id = dbModel.Id;
            resp.Url = dbModel.Url;
            resp.Base64 = dbModel.Base64;
            return resp;
        }
    }
}
