/*
 * Serves and deletes cached image Base64 strings through ImageDao. GetCachedImageBase64 first
 * validates the request, then reads by Id and downloads only for a new Id or a changed Url.
 * DeleteCachedImage forwards straight to the DAO. Timestamps are local time, stored as "yyyy-MM-dd
 * HH:mm:ss" strings.
 */
using ValdeRel.AppContract.Dto;
using ValdeRel.Cache.Dao;
using ValdeRel.Cache.Model;
using ValdeRel.Dto;
using ValdeRel.Utils;
using System;

namespace ValdeRel.Cache.Service
{
    public class ImageService
    {
        /// <summary>
        /// 获取缓存图片base64
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static ImageCacheResp GetCachedImageBase64(ImageCacheReq req)
        {
            // Validation runs before any DAO or network call. A null request, or an Id or Url that
            // is empty or whitespace, throws a plain Exception with a message naming the field.
            if (req == null)
            {
                throw new Exception("ImageCacheReq couldn't be empty");
            }
            if (string.IsNullOrWhiteSpace(req.Id))
            {
                throw new Exception("Id couldn't be empty");
            }
            if (string.IsNullOrWhiteSpace(req.Url))
            {
                throw new Exception("Url couldn't be empty");
            }

            ImageCacheResp resp = new ImageCacheResp();
            ImageDao imageDao = new ImageDao();
            Model.Image dbModel = imageDao.findById(req.Id);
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
                // When the stored Url matches, the cached Base64 is returned unchanged and no
                // download happens. A changed Url replaces Url and Base64 in place, keeping Id and
                // CreatedAt.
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


        /// <summary>
        /// 删除缓存图片
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool DeleteCachedImage(string id)
        {
            ImageDao imageDao = new ImageDao();
            // Passes the DAO's result straight through; no existence check is made here.
            return imageDao.deleteById(id);
        }
    }
}
