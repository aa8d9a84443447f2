/*
 * Declares the numeric codes the configuration model uses: device kinds, command and response
 * codes, parameter value types and event log record types. Apart from DeviceType and EventTypes,
 * the members take no explicit values past the first. Each value therefore follows from its
 * position, counting up from zero. The deserializers check incoming bytes against these enums with
 * Enum.IsDefined before casting.
 */
namespace EcoConfigurationModel
{
    public enum DeviceType
    {
        CentralUnit = 0,
        Sensor = 1,
        PowerUnit = 2,
        Display = 3,
        Keyboard = 4,
    }

    /// <summary>
    /// Only the first member has an explicit value, so each later code is its position in this
    /// list; inserting or moving a member changes the code of every member after it.
    /// </summary>
    public enum ConfigCommands
    {
	    HCP_CMD_GET_CURRENT_CONFIGURATION_AND_DEVICES=0,
        HCP_CMD_GET_RENEW_DEVICE_LIST,
        HCP_CMD_BIND_DEVICE,        
        HCP_CMD_UNBIND_DEVICE,	    
        HCP_CMD_GET_PARAMETERS,	    
        HCP_CMD_WRITE_PARAMETERS,
        HCP_GET_EVENT_LOG_QUANTITY, 
        HCP_GET_EVENT_LOG_ITEM,
        HCP_RESTART_CONTROLLER,     
        HCP_SET_DATETIME,
        HCP_GET_DATETIME,
        HCP_DOWNLOAD_DEVICE_START,		
        HCP_DOWNLOAD_WRITE_BLOCK,		
        HCP_DOWNLOAD_READ_BLOCK,
        HCP_DOWNLOAD_COMPLITE,
        HCP_SWITCH_PROTOCOL,
        HCP_INITIALIZE_LOG,
        HCP_SET_PARAM_BY_DEFAULT,       
        HCP_GET_HARDWARE_INFO,
        HCP_PROCESS_TEST_ITEM,
        HCP_SENSORS_ACC_DIAG
    }

    /// <summary>
    /// Response codes also count up from zero by position, so HCP_OK is 1 and HCP_ERROR is 2.
    /// </summary>
    public enum ConfigResponses
    {
        HCP_RSP_CURRENT_CONFIGURATION_AND_DEVICES=0,
        HCP_OK,                  
        HCP_ERROR,						     
        HCP_RSP_LOG_ITEM_QUANTITY,		 
        HCP_RSP_LOG_ITEM,						     
        HCP_RSP_PARAMETERS,		 
        HCP_RSP_DATETIME,				    
        HCP_RSP_BOOT_INFO,				 
        HCP_RSP_FW_DATA_BLOCK,
        HCP_RSP_HARDWARE_INFO,
        HCP_RSP_SENSOR_ACC_INFO
    }

    /// <summary>
    /// Parameter type codes 0 to 4; ParametersSerializer and EventLogItem reject any type byte
    /// outside this range.
    /// </summary>
    public enum DeviceParameterType
    {
        ByteValue=0,
        ShortValue,
        IntValue,
        FloatValue,
        StringValue,
    }

    /// <summary>
    /// Event type codes, which are the first byte of an event log record; the trailing hex comments
    /// give each member's value.
    /// </summary>
    public enum EventTypes
    {
        EVT_POWER_ON = 0,			// 0x00
        EVT_POWER_DOWN,			// 0x01
        EVT_ADD_DEVICE_SUCCESS,		// 0x02
        EVT_ADD_DEVICE_FAIL,		// 0x03
        EVT_REMOVE_DEVICE_SUCCESS,	// 0x04
        EVT_REMOVE_DEVICE_FAIL,		// 0x05
        EVT_UPDATE_SOFTWARE_START,	// 0x06
        EVT_UPDATE_SOFTWARE_END,	// 0x07
        EVT_ERROR_OCCURED,			// 0x08
        EVT_FATAL_ERROR_OCCURED,	// 0x09
        EVT_ERROR_RELEASE,			// 0x0A
        EVT_CHANGE_PARAMETERS_SUCCCESS,	// 0x0B
        EVT_CHANGE_PARAMETERS_FAIL,		// 0x0C
        EVT_CHANGE_PARAMETERS_BY_DEFAULT,	//0x0D
        EVT_CHANGE_CALIBRATION_SUCCESS,	    // 0x0E
        EVT_CHANGE_CALIBRATION_FAIL,		// 0x0F
        EVT_CHANGE_CALIBRATION_BY_DEFAULT,// 0x10
        EVT_HARDWARE_ERROR_OCCURED,		// 0x11
        EVT_TAMPER_TRIGGER,				// 0x12
        EVT_POWER_BACKUP_DOWN,			// 0x13
        EVT_POWER_DOWN_DURING_FILIING,	// 0x14
        EVT_USER_ERROR_OCCURED,		// 0x15
    }
}
