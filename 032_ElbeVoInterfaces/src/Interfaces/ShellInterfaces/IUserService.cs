/*
 * Host service that receives login data; the proxy logs its arguments.
 */
using ElbeVo.Interfaces.AopUtils;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IUserService
{
    [Aop(true,true,false,false)]
    void SetBaiyingLoginData(string username,string id,string userloginInfoStr="");
}
