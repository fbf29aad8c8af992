# A Python driver for DalvaNia. The client makes one of this class (named like the file, or else the
# file's first class), calls load(param) and initialize(), then getValue/setValue for the controls
# and receiver for each reply of the instrument.


class template:

    # param: SendData, DataReturn, CrossRef, CrossCtrl, GotoNext, ShowMsg, ParamList, modbus_485
    def load(self, param):
        self.SendData = param["SendData"]        # SendData(data): a string or bytes to the port
        self.DataReturn = param["DataReturn"]    # DataReturn(control, value): a reading of a control
        self.CrossRef = param["CrossRef"]        # CrossRef(device, control): another device's last value
        self.CrossCtrl = param["CrossCtrl"]      # CrossCtrl(device, control, sv): sets another device's control
        self.GotoNext = param["GotoNext"]        # GotoNext(): ends the running recipe step
        self.ShowMsg = param["ShowMsg"]          # ShowMsg(msg): a message to the log
        self.ParamList = param["ParamList"]      # the device's parameters (lower-case keys)
        self.modbus_485 = param["modbus_485"]

    # when the port opens
    def initialize(self):
        pass

    # when the port closes
    def end(self):
        pass

    # read a control
    def getValue(self, control):
        pass

    # set a control
    def setValue(self, control, sv):
        pass

    # data from the instrument (a .NET byte[] from TCP, UDP and serial ports)
    def receiver(self, rawdata):
        pass
