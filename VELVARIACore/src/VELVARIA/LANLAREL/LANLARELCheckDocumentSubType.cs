namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Values are not in declaration order: Storno is 5 while service types are 2 to 4.
    /// </summary>
    public enum LANLARELCheckDocumentSubType
    {
        Undefined = -1,
        CheckGoods = 0, // товарный чек
        CheckReturn = 1, // чек возврата
        CheckStorno = 5, // чек анулювання
        ServiceDeposit = 2, // пополнение сервисного счета
        AdditionalDeposit = 3, // доп. партия по пополн. сервис. сч.
        ServiceIssue = 4, // списание средств с сервисного счета
    }
}
